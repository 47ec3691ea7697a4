/*
 * Logs on to a Splunk management endpoint and presents the server's saved searches as tables. It
 * can list them, infer a column schema from sample rows of a search job, or return a data reader
 * over a job's results. The saved-search collection is cached in a field after first retrieval and
 * reused by the schema and reader calls, while the full listing reloads it. Each table request
 * resolves its saved search by name, reuses the newest job from its history or dispatches a new
 * one, and waits until that job has events or is done. Column types are chosen by majority vote
 * among integer, date and text classifications of the sampled strings.
 */
using Splunk.Client;
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Net = System.Net;
using System.Threading.Tasks;
using Fenbeno.Connectors.Base;

namespace Fenbeno.Connectors.SplunkConnector
{
    internal class SplunkService
    {
        #region Static members

        static SplunkService()
        {
            // Configure client to accept any self-signed TLS certificates
            Net.ServicePointManager.ServerCertificateValidationCallback +=
                delegate (object sender, X509Certificate certificate,
                                        X509Chain chain, SslPolicyErrors sslPolicyErrors)
                { return true; };
        }

        #endregion

        #region Constants

        /// <summary>
        /// Rows requested when sampling a table, and also the fixed number of row positions
        /// CreateColumnsFromSamples walks through.
        /// </summary>
        private const int samplingResultsCount = 100;
        /// <summary>
        /// Size given to columns typed as Int, BigInt or Decimal, since only the DateTime and Text
        /// branches override it.
        /// </summary>
        private const int fieldDefaultSize = 250;
        /// <summary>
        /// Used when no "Port" parameter is given and also when it is "-1".
        /// </summary>
        private const string defaultPort = "8089";
        /// <summary>
        /// TableType reported for saved searches whose IsScheduled is true; savedSearchType is
        /// reported for all others.
        /// </summary>
        private const string scheduledType = "SCHEDULED";
        private const string savedSearchType = "SAVED_SEARCH";

        #endregion

        #region Data members
        
        private readonly string server;
        private readonly Service service;
        /// <summary>
        /// Null until the first retrieval; GetTableSchema and GetDataReader load it lazily, while
        /// GetAllTablesSchema replaces it on every call.
        /// </summary>
        private SavedSearchCollection savedSearches;

        #endregion

        #region Properties

        public string Server { get { return this.server; } }

        #endregion

        #region Methods

        /// <summary>
        /// Requires "Server", "UserName" and "Password" keys and throws a plain Exception naming
        /// the first missing one; "Port" is optional.
        /// </summary>
        public SplunkService(IDictionary<string, string> parameters)
        {
            savedSearches = null;

            if (parameters.TryGetValue("Server", out server) == false)
                throw new Exception("Server address not provided.");

            string password, userName;
            if (parameters.TryGetValue("UserName", out userName) == false)
                throw new Exception("Username not provided.");
            if (parameters.TryGetValue("Password", out password) == false)
                throw new Exception("Password not provided.");
            string port;
            if (parameters.TryGetValue("Port", out port) == false)
                port = defaultPort;

            string endpoint = String.Format("https://{0}:{1}", server, port.Equals("-1") ? defaultPort : port);
            SplunkDataConnectorLogger.log.Info(
                SplunkDataConnectorLogger.Format("SplunkService", String.Format("Creating splunk service. Endpoint: '{0}'.", endpoint)));
            service = new Service(new Uri(endpoint));
            // Blocks until logon finishes, so a failed logon surfaces here as an
            // AggregateException from Wait and no instance is created.
            service.LogOnAsync(userName, password).Wait();
        }

        /// <summary>
        /// Always reloads the saved searches, so the names returned and the cache used by later
        /// calls are current.
        /// </summary>
        public async Task<List<TableSchema>> GetAllTablesSchema()
        {
            savedSearches = await RetrieveSavedSearches().ConfigureAwait(false);

            return savedSearches.Select(savedSearch => new TableSchema
            {
                TableName = savedSearch.Title,
                TableType = savedSearch.IsScheduled ? scheduledType : savedSearchType
            }).ToList();
        }

        /// <summary>
        /// Runs or reuses the search job, reads up to samplingResultsCount rows, and turns the
        /// collected string values into typed columns.
        /// </summary>
        public async Task<TableSchema> GetTableSchema(string tableName)
        {
            if (savedSearches == null)
                savedSearches = await RetrieveSavedSearches().ConfigureAwait(false);

            var savedSearch = GetSavedSearch(savedSearches, tableName);
            var job = await FindOrDispatchJob(savedSearch).ConfigureAwait(false);

            SplunkDataConnectorLogger.log.Info(
                SplunkDataConnectorLogger.Format("GetTableSchema",
                    String.Format("Retrieving samples for the table '{0}'.", tableName)));
            // Column name to its sampled values in row order; each list's position i holds row i's
            // value for that column.
            var samples = new Dictionary<string, List<string>>();
            using (var streamReader = new SplunkSearchStreamReaderProxy(job, samplingResultsCount))
            {
                while (streamReader.Read())
                {
                    // The column set is fixed from the first row read, and every later row is
                    // indexed into these keys.
                    if (samples.Count == 0)
                    {
                        foreach (var column in streamReader.Columns)
                            samples.Add(column, new List<string>());
                        SplunkDataConnectorLogger.log.Info(
                            SplunkDataConnectorLogger.Format("GetTableSchema", String.Format("Expected columns count: {0}.", samples.Count)));
                    }

                    for (int i = 0; i < streamReader.Columns.Count; i++)
                    {
                        // Values are stringified with SplunkTypeTransformer.ToString, so
                        // multi-value fields arrive as one ", "-joined string.
                        samples[streamReader.Columns[i]].Add(SplunkTypeTransformer.ToString(streamReader.GetValue(i)));
                    }
                }
                SplunkDataConnectorLogger.log.Info(
                    SplunkDataConnectorLogger.Format("GetTableSchema", "Samples retrieved."));
            }

            return new TableSchema()
            {
                TableName = tableName,
                TableType = savedSearch.IsScheduled ? scheduledType : savedSearchType,
                Columns = CreateColumnsFromSamples(samples)
            };
        }

        /// <summary>
        /// The returned reader takes ownership of the stream proxy; rowCount is passed to the proxy
        /// unchanged.
        /// </summary>
        public async Task<IDataReader> GetDataReader(Query query, int rowCount = 0)
        {
            if (savedSearches == null)
                savedSearches = await RetrieveSavedSearches().ConfigureAwait(false);

            var savedSearch = GetSavedSearch(savedSearches, query.Table);
            var job = await FindOrDispatchJob(savedSearch).ConfigureAwait(false);
            return new SplunkDataReader(query, new SplunkSearchStreamReaderProxy(job, rowCount));
        }

        /// <summary>
        /// Every per-column array is indexed by the column's position in the dictionary's
        /// enumeration, and both loops below enumerate the same unmodified dictionary, so index k
        /// refers to the same column throughout.
        /// </summary>
        private List<ColumnSchema> CreateColumnsFromSamples(Dictionary<string, List<string>> samples)
        {
            SplunkDataConnectorLogger.log.Info(
                SplunkDataConnectorLogger.Format("CreateColumnsFromSamples", "Creating columns from the samples."));
            var columns = new List<ColumnSchema>();
            bool[] hasDecimals = new bool[samples.Count];
            int[] integerCounts = new int[samples.Count]; //Count of cells with the int type
            int[] dateCounts = new int[samples.Count]; //Count of cells with the date type 
            int[] textCounts = new int[samples.Count]; //Count of text values in column
            int[] maxTextLengths = new int[samples.Count]; //Maximum text length 
            // Both range trackers start at 0, so the range always includes 0; samples 5 and 10
            // give min 0 and max 10.
            long[] maxValues = new long[samples.Count];
            long[] minValues = new long[samples.Count];

            //Get count of each type from samples
            for (int i = 0; i < samplingResultsCount; i++)
            {
                // Reset for each row so it tracks the column position while walking the
                // dictionary.
                int sampleIndex = 0;
                foreach (var sample in samples)
                {
                    // Columns with fewer samples than the current row position contribute nothing
                    // for that row.
                    if (i >= sample.Value.Count)
                        continue;
                    string str = sample.Value[i];
                    NumericValue numericValue = SplunkTypeTransformer.TryGetNumericString(str);
                    // A full match means the whole string was consumed as a number, as with "42"
                    // or "-3.5"; "1,000" gives 4/5 and falls through to the date check.
                    if (numericValue.MatchLevel == 1)
                    {
                        integerCounts[sampleIndex]++;
                        if (numericValue.HasDecimalPoint)
                        {
                            hasDecimals[sampleIndex] = true;
                        }
                        long int64Value = 0;
                        // Fails for decimal text such as "3.5", so only whole numbers widen the
                        // min/max range used to pick BigInt.
                        if (long.TryParse(numericValue.NumericString, out int64Value))
                        {
                            maxValues[sampleIndex] = maxValues[sampleIndex] < int64Value ? int64Value : maxValues[sampleIndex];
                            minValues[sampleIndex] = minValues[sampleIndex] > int64Value ? int64Value : minValues[sampleIndex];
                        }
                    }
                    else
                    {
                        DateTime returnDate;
                        // Parsed with the current culture, and tried only for strings that were
                        // not a full numeric match.
                        if (DateTime.TryParse(str, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out returnDate))
                        {
                            dateCounts[sampleIndex]++;
                        }
                        else
                        {
                            if (numericValue.IsNumeric)
                            {
                                integerCounts[sampleIndex]++;
                                hasDecimals[sampleIndex] = true;
                            }
                            else
                            {
                                textCounts[sampleIndex]++;
                                // Only text-classified values affect the size later given to a
                                // Text column.
                                if (str != null && maxTextLengths[sampleIndex] < str.Length)
                                    maxTextLengths[sampleIndex] = str.Length;
                            }
                        }
                    }
                    sampleIndex++;
                }
            }

            int columnIndex = 0;
            foreach (var sample in samples.Keys)
            {
                SqlDbType type = SqlDbType.Text; 
                int size = fieldDefaultSize;

                // A type wins only with a strict majority over both other counts, and ties fall to
                // Text; 3 dates, 3 integers and 0 text give Text of size 50.
                if (dateCounts[columnIndex] > integerCounts[columnIndex] 
                    && dateCounts[columnIndex] > textCounts[columnIndex])
                {
                    type = SqlDbType.DateTime;
                    size = 8;
                }
                else if (integerCounts[columnIndex] > dateCounts[columnIndex]
                    && integerCounts[columnIndex] > textCounts[columnIndex])
                {
                    // Any sampled decimal makes the column Decimal; otherwise a whole-number value
                    // outside the Int32 range gives BigInt. For example, a max of 3000000000
                    // exceeds int.MaxValue.
                    type = hasDecimals[columnIndex] ? SqlDbType.Decimal :
                        (maxValues[columnIndex] > int.MaxValue || minValues[columnIndex] < int.MinValue) ? SqlDbType.BigInt : SqlDbType.Int;
                }
                else
                {
                    type = SqlDbType.Text;
                    // Size is the longest text sample, raised to at least 50.
                    size = maxTextLengths[columnIndex] < 50 ? 50 : maxTextLengths[columnIndex];
                }

                // ColumnOrder is 1-based, and the pre-increment also advances columnIndex to the
                // next column's array slot.
                columns.Add(new ColumnSchema()
                {
                    ColumnName = sample,
                    ColumnOrder = ++columnIndex,
                    DbType = type,
                    Size = size
                });
            }
            SplunkDataConnectorLogger.log.Info(
                SplunkDataConnectorLogger.Format("CreateColumnsFromSamples", $"Columns created (count: {columns.Count})."));

            return columns;
        }

        /// <summary>
        /// Matches on Name, while the table list reports Title as TableName; when nothing matches,
        /// First's exception is wrapped with the requested name.
        /// </summary>
        private static SavedSearch GetSavedSearch(SavedSearchCollection savedSearches, string savedSearchName)
        {
            try
            {
                return savedSearches.First(search => search.Name == savedSearchName);
            }
            catch (Exception e)
            {
                throw new Exception($"Can't find saved search with name '{savedSearchName}'.", e);
            }
        }

        /// <summary>
        /// Loads all saved searches into the service's collection, then returns that collection.
        /// </summary>
        private async Task<SavedSearchCollection> RetrieveSavedSearches()
        {
            SplunkDataConnectorLogger.log.Info(
                SplunkDataConnectorLogger.Format("FindOrDispatchJob", "Retrieving saved searches."));
            await service.SavedSearches.GetAllAsync().ConfigureAwait(false);
            return service.SavedSearches;
        }

        /// <summary>
        /// Uses the first entry of the saved search's history when one exists; otherwise it
        /// dispatches the search with an unlimited result count.
        /// </summary>
        private async static Task<Job> FindOrDispatchJob(ISavedSearch savedSearch)
        {
            var history = await savedSearch.GetHistoryAsync().ConfigureAwait(false);
            var existHistory = history.Any();
            SplunkDataConnectorLogger.log.Info(
                SplunkDataConnectorLogger.Format("FindOrDispatchJob",
                    existHistory ? "Artifact exist. Trying to use it."
                        : $"No artifacts found. Dispatching a job for: '{savedSearch.Search}'"));

            var job = (existHistory) ? history.First() : await savedSearch.DispatchAsync(new SavedSearchDispatchArgs { DispatchMaxCount = int.MaxValue, DispatchTtl = "7200" }).ConfigureAwait(false);
            // Refreshes the job back-to-back with no delay until it reports available events or
            // completion, so the returned job may still be running.
            while (job.EventAvailableCount == 0 && !job.IsDone)
            {
                await job.GetAsync().ConfigureAwait(false);
            }

            SplunkDataConnectorLogger.log.Info(
                SplunkDataConnectorLogger.Format("FindOrDispatchJob",
                    job.IsDone ? "Job is done." : $"Job is processing. Event available count is: {job.EventAvailableCount}."));
            return job;
        }

        #endregion
    }
}
