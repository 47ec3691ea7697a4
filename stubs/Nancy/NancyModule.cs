// Stands in for Nancy's module API (NancyModule, routes, Request.Query, responses, status codes, views).
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;

namespace Nancy
{
    /// <summary>
    /// Only four codes are defined here, whereas Nancy's enum lists the full set of HTTP status
    /// codes.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        SeeOther = 303,
        NotFound = 404,
        InternalServerError = 500
    }

    /// <summary>Named values (route captures, query) read as members or by name; a missing name gives null.</summary>
    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public dynamic this[string name]
        {
            // A value comes back raw and a missing name as null, whereas Nancy wraps both in a
            // DynamicDictionaryValue, and one for a missing name has HasValue false.
            get { return values.TryGetValue(name, out var value) ? value : null; }
            set { values[name] = value; }
        }

        public IEnumerable<string> Keys => values.Keys;

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = this[binder.Name];
            return true;
        }
    }

    public class Request
    {
        public dynamic Query { get; set; } = new DynamicDictionary();
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; } = "text/html";
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        public string Contents { get; set; } = string.Empty;

        public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };
    }

    public class ResponseFormatter
    {
        public Response AsRedirect(string location) => new Responses.RedirectResponse(location);
    }

    /// <summary>Route table of one HTTP method: Get["/path/{name}"] = parameters => result.</summary>
    public class RouteBuilder
    {
        internal readonly List<KeyValuePair<string, Func<dynamic, dynamic>>> Routes = new List<KeyValuePair<string, Func<dynamic, dynamic>>>();

        public Func<dynamic, dynamic> this[string path]
        {
            set { Routes.Add(new KeyValuePair<string, Func<dynamic, dynamic>>(path, value)); }
        }

        /// <summary>Literal segments compare without case; {name} takes one whole segment, URL-decoded.</summary>
        internal static DynamicDictionary Match(string pattern, string path)
        {
            string[] want = pattern.Trim('/').Split('/'), have = path.Trim('/').Split('/');
            if (want.Length != have.Length) return null;
            var captures = new DynamicDictionary();
            for (int i = 0; i < want.Length; i++)
            {
                // Only plain {name} captures are understood, so Nancy's constrained ({id:int}),
                // optional ({name?}) and greedy ({name*}) segments become captures with those
                // literal names.
                if (want[i].StartsWith("{") && want[i].EndsWith("}"))
                {
                    if (have[i].Length == 0) return null;
                    captures[want[i].Substring(1, want[i].Length - 2)] = Uri.UnescapeDataString(have[i]);
                }
                else if (!string.Equals(want[i], have[i], StringComparison.OrdinalIgnoreCase)) return null;
            }
            return captures;
        }
    }

    /// <summary>
    /// Renders Super Simple View Engine views (path relative to the application folder): @Model.Name is replaced by the
    /// model's property, @!Model.Name by the same value HTML-encoded.
    /// </summary>
    public class ViewRenderer
    {
        public Response this[string viewName, dynamic model]
        {
            get
            {
                string text = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, viewName));
                object m = model;
                // Only these two substitutions are made, so the Super Simple View Engine's @Each,
                // @If, @Partial and @Master blocks pass through as plain text.
                string html = Regex.Replace(text, @"@(!?)Model\.(\w+)", match =>
                {
                    string value = Convert.ToString(m.GetType().GetProperty(match.Groups[2].Value)?.GetValue(m));
                    return match.Groups[1].Value == "!" ? WebUtility.HtmlEncode(value) : value;
                });
                return new Response { Contents = html };
            }
        }
    }

    public abstract class NancyModule
    {
        public RouteBuilder Get { get; } = new RouteBuilder();
        public Request Request { get; set; }
        public ResponseFormatter Response { get; } = new ResponseFormatter();
        public ViewRenderer View { get; } = new ViewRenderer();
    }
}

namespace Nancy.Responses
{
    public class RedirectResponse : Response
    {
        public RedirectResponse(string location)
        {
            StatusCode = HttpStatusCode.SeeOther;
            Headers["Location"] = location;
        }
    }
}

namespace Nancy.Helpers
{
    public static class HttpUtility
    {
        public static string UrlDecode(string s) => WebUtility.UrlDecode(s);
    }
}
