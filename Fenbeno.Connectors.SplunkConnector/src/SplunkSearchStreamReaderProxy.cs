/*
 * Wraps a Splunk search job as a forward-only row source that pages through its results. Read
 * moves the current result enumerator forward. When that enumerator is exhausted,
 * ResetStreamReader requests a new stream starting at offset, the number of rows consumed so far.
 * It uses final results once the job is done and previews while it is still running. Job state is
 * refreshed with job.GetAsync on pool tasks, and jobStateUpdated tells ResetStreamReader whether
 * it must wait for one. A nonzero resultsCount caps the total number of rows read across all
 * streams.
 */
using log4net;
using Splunk.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Fenbeno.Connectors.SplunkConnector
{
    // Uses enumerator instead of reader to avoid Splunk inconsistency in returned columns
    // list for different ResultStreams in one job (missing columns may occur).
    internal class SplunkSearchStreamReaderProxy : IDisposable
    {
        private readonly Job job;
        /// <summary>
        /// Zero means no limit; otherwise it is the total number of rows Read may return.
        /// </summary>
        private readonly int resultsCount;
        private SearchResultStream searchResultStream;
        private IEnumerator<SearchResult> searchResultReader;
        /// <summary>
        /// Rows consumed so far across all streams; it becomes the next request's Offset and is
        /// compared with both limits.
        /// </summary>
        private int offset;
        private List<string> columns;
        private bool isClosed;

        // For getting unprocessed rows simultaneously with preparing next Splunk REST
        // Event request in case when job is not done yet we update it's state asynchronously
        // to prevent Splunk from marking job as inactive (~10 minutes timeout).
        private Task jobStateUpdateTask;
        /// <summary>
        /// False while a refresh started by the constructor or by Read is pending;
        /// ResetStreamReader waits on that task before reading job state.
        /// </summary>
        private bool jobStateUpdated;

        public List<string> Columns
        {
            get
            {
                if (columns != null)
                {
                    return columns;
                }

                // Taken from whichever stream is current at first access and then cached, so later
                // streams never change it.
                columns = searchResultStream.FieldNames.ToList();

                return columns;
            }
        }

        public SplunkSearchStreamReaderProxy(Job job, int resultsCount = 0)
        {
            SplunkDataConnectorLogger.log.Info(SplunkDataConnectorLogger.Format(
                nameof(SplunkSearchStreamReaderProxy),
                $"Creating saved search stream reader proxy for job '{job.Search}'."));
            if (resultsCount > 0)
            {
                SplunkDataConnectorLogger.log.Info(SplunkDataConnectorLogger.Format(
                    nameof(SplunkSearchStreamReaderProxy),
                    $"Results amount limit: '{resultsCount}'."));
            }

            isClosed = false;
            offset = 0;

            columns = null;
            this.job = job;
            this.resultsCount = resultsCount;

            jobStateUpdated = true;
            jobStateUpdateTask = null;

            // A running job gets no refresh here; Read starts one before each new request. A job
            // already done at construction gets one background refresh.
            if (!this.job.IsDone)
            {
                return;
            }

            jobStateUpdated = false;
            jobStateUpdateTask = RunJobStateUpdateTask();
        }

        public bool Read()
        {
            if (searchResultReader != null)
            {
                // Takes the next row of the current stream, which offset then counts.
                if (searchResultReader.MoveNext())
                {
                    offset++;
                    return true;
                }
            }

            // Reached on the first call and whenever the current stream is exhausted.
            if (job.IsDone)
            {
                return ResetStreamReader();
            }

            // The refresh runs while ResetStreamReader prepares the request and is awaited there
            // before job state is read.
            jobStateUpdated = false;
            jobStateUpdateTask = RunJobStateUpdateTask();

            return ResetStreamReader();
        }

        /// <summary>
        /// Indexes the cached columns field, which is filled only once Columns has been read.
        /// </summary>
        public object GetValue(int i) => searchResultReader.Current.GetValue(columns[i]);

        public object GetValue(string fieldName) => searchResultReader.Current.GetValue(fieldName);

        public void Close()
        {
            // Disposes the enumerator before the stream it enumerates.
            searchResultReader?.Dispose();
            searchResultStream?.Dispose();
            isClosed = true;
        }

        public void Dispose()
        {
            if (!isClosed)
            {
                Close();
            }
        }

        private Task RunJobStateUpdateTask()
        {
            SplunkDataConnectorLogger.log.Info(SplunkDataConnectorLogger.Format(nameof(SplunkSearchStreamReaderProxy), "Updating job state."));

            return Task.Run(() =>
            {
                // Blocks the pool thread until the job's properties are reloaded, including IsDone
                // and ResultCount, which ResetStreamReader reads.
                job.GetAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                jobStateUpdated = true;
            });
        }

        private bool ResetStreamReader()
        {
            SplunkDataConnectorLogger.log.Info(SplunkDataConnectorLogger.Format(nameof(ResetStreamReader), $"Reseting stream reader. Offset {offset}."));

            // With a limit of 100 and 100 rows already read, no further request is made.
            if (resultsCount != 0 && offset >= resultsCount)
            {
                SplunkDataConnectorLogger.log.Info(SplunkDataConnectorLogger.Format(
                    nameof(SplunkSearchStreamReaderProxy),
                    $"Reading complete. {offset} results were read."));
                return false;
            }

            if (!jobStateUpdated)
            {
                jobStateUpdateTask.Wait();
            }

            SearchResultArgs args = new SearchResultArgs
            {
                Count = resultsCount == 0 ? 0 : resultsCount - offset,
                Offset = offset
            };

            // Repeats until a stream yields a row. For a running job an empty preview is followed by
            // a refresh of its state, so that the check below sees a job that has finished since.
            bool isRepeated = false;
            do
            {
                if (isRepeated && !job.IsDone)
                {
                    // This refresh is synchronous, so the IsDone and ResultCount checks below see
                    // the job's current state.
                    RunJobStateUpdateTask().Wait();
                }
                isRepeated = true;

                // End of data: a finished job whose rows have all been read, for example
                // ResultCount 250 at offset 250.
                if (job.IsDone && offset >= job.ResultCount)
                {
                    SplunkDataConnectorLogger.log.Info(SplunkDataConnectorLogger.Format(
                        nameof(SplunkSearchStreamReaderProxy),
                        $"Reading complete. Whole report was read ({offset} results)."));
                    return false;
                }

                Task<SearchResultStream> task;

                if (job.IsDone)
                {
                    SplunkDataConnectorLogger.log.Info(SplunkDataConnectorLogger.Format(nameof(SplunkSearchStreamReaderProxy), "Retrieving search results."));
                    task = job.GetSearchResultsAsync(args);
                }
                else
                {
                    SplunkDataConnectorLogger.log.Info(SplunkDataConnectorLogger.Format(nameof(SplunkSearchStreamReaderProxy), "Retrieving search preview."));
                    task = job.GetSearchPreviewAsync(args);
                }

                // The previous enumerator and stream are disposed before they are replaced.
                searchResultReader?.Dispose();
                searchResultStream?.Dispose();
                searchResultStream = task.ConfigureAwait(false).GetAwaiter().GetResult();
                searchResultReader = searchResultStream.GetEnumerator();
            }
            while (!searchResultReader.MoveNext());

            SplunkDataConnectorLogger.log.Info(SplunkDataConnectorLogger.Format(nameof(SplunkSearchStreamReaderProxy), "Results retrieved."));

            // Counts the row MoveNext just reached, matching the increment in Read.
            offset++;

            return true;
        }
    }
}
