// Stands in for Splunk.Client.Job and SearchResultArgs: a search job over a saved search's rows. A dispatched job
// scans one page (maxResultRows) of rows on every request made to it, as time passes on a real server; its
// properties show the state of the last GetAsync.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Splunk.Client
{
    public class Job
    {
        private readonly List<SearchResult> rows;
        private int scanned;

        internal Job(string sid, string search, List<SearchResult> rows, bool done)
        {
            Sid = sid;
            Search = search;
            this.rows = rows;
            scanned = done ? rows.Count : 0;
            Snapshot();
        }

        public string Sid { get; }

        public string Search { get; }

        public bool IsDone { get; private set; }

        public int EventAvailableCount { get; private set; }

        public int ResultCount { get; private set; }

        public async Task GetAsync()
        {
            lock (rows)
            {
                Scan();
                Snapshot();
            }
        }

        public async Task<SearchResultStream> GetSearchResultsAsync(SearchResultArgs args = null) => Page(args);

        public async Task<SearchResultStream> GetSearchPreviewAsync(SearchResultArgs args = null) => Page(args);

        /// <summary>The scanned rows from Offset on: Count of them (0 for all), never more than maxResultRows.</summary>
        private SearchResultStream Page(SearchResultArgs args)
        {
            lock (rows)
            {
                Scan();
                int maxRows = DataFolder.MaxResultRows;
                int count = args?.Count > 0 && args.Count < maxRows ? args.Count : maxRows;
                return new SearchResultStream(rows.Take(scanned).Skip(args?.Offset ?? 0).Take(count).ToList());
            }
        }

        private void Scan()
        {
            scanned = System.Math.Min(rows.Count, scanned + DataFolder.MaxResultRows);
        }

        private void Snapshot()
        {
            IsDone = scanned == rows.Count;
            EventAvailableCount = scanned;
            ResultCount = scanned;
        }
    }

    public class SearchResultArgs
    {
        public int Count { get; set; }
        public int Offset { get; set; }
    }
}
