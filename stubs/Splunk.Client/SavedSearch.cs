// Stands in for Splunk.Client's saved searches (SavedSearchCollection, SavedSearch, ISavedSearch,
// SavedSearchDispatchArgs): the entries of searches.json, each with its rows file.
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Splunk.Client
{
    public class SavedSearchCollection : IEnumerable<SavedSearch>
    {
        private readonly Service service;
        private List<SavedSearch> items = new List<SavedSearch>();

        internal SavedSearchCollection(Service service)
        {
            this.service = service;
        }

        public async Task GetAllAsync()
        {
            if (service.UserName == null)
                throw new UnauthorizedAccessException("Not logged on.");
            items = DataFolder.Index["searches"].Select(s => new SavedSearch((JObject)s)).ToList();
        }

        public IEnumerator<SavedSearch> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface ISavedSearch
    {
        string Search { get; }
        Task<ReadOnlyCollection<Job>> GetHistoryAsync();
        Task<Job> DispatchAsync(SavedSearchDispatchArgs dispatchArgs = null);
    }

    public class SavedSearch : ISavedSearch
    {
        private readonly string resultsFile;

        internal SavedSearch(JObject entry)
        {
            Name = (string)entry["name"];
            Search = (string)entry["search"];
            IsScheduled = (bool?)entry["scheduled"] ?? false;
            resultsFile = (string)entry["results"];
        }

        public string Name { get; }

        public string Title => Name;

        public string Search { get; }

        public bool IsScheduled { get; }

        /// <summary>A scheduled search has the finished artifact of its last scheduled run; any other has none.</summary>
        public async Task<ReadOnlyCollection<Job>> GetHistoryAsync()
        {
            // Jobs started by DispatchAsync never join this history, whereas Splunk lists a saved
            // search's dispatched jobs alongside its scheduled runs.
            var history = new List<Job>();
            if (IsScheduled)
                history.Add(new Job("scheduler__" + Name, Search, DataFolder.ReadRows(resultsFile), done: true));
            return history.AsReadOnly();
        }

        /// <summary>Starts a job over at most DispatchMaxCount rows; it scans them while it is asked about.</summary>
        public async Task<Job> DispatchAsync(SavedSearchDispatchArgs dispatchArgs = null)
        {
            var rows = DataFolder.ReadRows(resultsFile);
            if (dispatchArgs?.DispatchMaxCount > 0)
                rows = rows.Take(dispatchArgs.DispatchMaxCount).ToList();
            // DispatchTtl is not read, so the job lasts as long as its object, whereas Splunk
            // removes a job once its time to live runs out.
            return new Job(Guid.NewGuid().ToString("N"), Search, rows, done: false);
        }
    }

    public class SavedSearchDispatchArgs
    {
        public int DispatchMaxCount { get; set; }
        public string DispatchTtl { get; set; }
    }
}
