// Stands in for Splunk.Client.SearchResultStream and SearchResult: one page of a job's rows; a field's value is a
// string, or a ReadOnlyCollection<string> when multi-valued.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Splunk.Client
{
    public class SearchResultStream : IEnumerable<SearchResult>, IDisposable
    {
        private readonly List<SearchResult> results;

        internal SearchResultStream(List<SearchResult> results)
        {
            this.results = results;
            FieldNames = results.SelectMany(r => r.Fields.Keys).Distinct().ToList().AsReadOnly();
        }

        /// <summary>The fields of this page's rows, in the order they first occur.</summary>
        public ReadOnlyCollection<string> FieldNames { get; }

        public IEnumerator<SearchResult> GetEnumerator() => results.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        internal SearchResult(Dictionary<string, object> fields)
        {
            Fields = fields;
        }

        internal Dictionary<string, object> Fields { get; }

        /// <summary>Null for a field this row lacks.</summary>
        public object GetValue(string key) => Fields.TryGetValue(key, out var value) ? value : null;
    }
}
