// Stands in for the Splunk server behind the Splunk.Client SDK: reads users, saved searches and their result rows
// from the folder named by the environment variable SPLUNK_STUB_DATA (layout in the README).
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Splunk.Client
{
    internal static class DataFolder
    {
        public const string Setting = "SPLUNK_STUB_DATA";

        public static string Path
        {
            get
            {
                var path = Environment.GetEnvironmentVariable(Setting);
                if (string.IsNullOrEmpty(path))
                    throw new InvalidOperationException($"No Splunk data folder: set the environment variable {Setting}.");
                return path;
            }
        }

        /// <summary>searches.json: users, saved searches and the most rows one results request returns.</summary>
        public static JObject Index => JObject.Parse(File.ReadAllText(System.IO.Path.Combine(Path, "searches.json")));

        public static int MaxResultRows => (int?)Index["maxResultRows"] ?? 50000;

        /// <summary>A saved search's rows: a JSON array of objects, each value a string or an array of strings.</summary>
        public static List<SearchResult> ReadRows(string file)
        {
            var rows = JArray.Parse(File.ReadAllText(System.IO.Path.Combine(Path, file)));
            return rows.Cast<JObject>().Select(row => new SearchResult(row.Properties().ToDictionary(
                p => p.Name,
                p => p.Value is JArray values
                    ? (object)new ReadOnlyCollection<string>(values.Select(v => (string)v).ToList())
                    : (string)p.Value))).ToList();
        }
    }
}
