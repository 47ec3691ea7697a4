/*
 * Buffers trace documents in a process-wide queue and sends them in batches through the ILogSender
 * that LogSenderFactory picks. Enqueue can copy each document's text description to an activity
 * log file, then queues the document and flushes early when the queue grows past
 * SendBufferMaxCount; a timer also flushes every SendInterval seconds. A failed batch goes back
 * onto the queue and counts as a failure, while a successful one clears the count. Once failures
 * exceed the limit, no more documents are queued or sent.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using log4net;

namespace Fenbeno.Connectors.Container.Tracing
{
    public class EventSender : IDisposable
    {
        private readonly ILogSender sender;
        private readonly Timer timer;
        /// <summary>
        /// Once failureCount passes this value, at the 11th failure in a row, Add and FlushAsync
        /// both return early, so no later send can reset the count.
        /// </summary>
        private const int maxFailureCount = 10;
        private int failureCount;

        /// <summary>
        /// Declared before log and outputWriter, so it is built while those static fields are still
        /// null; the constructor must not touch them.
        /// </summary>
        private static readonly EventSender instance = new EventSender();

        private static readonly ILog log = LogManager.GetLogger(typeof(EventSender).FullName);
        /// <summary>
        /// Both flags are read once, when the singleton is built.
        /// </summary>
        private readonly bool isTracingToSenderEnabled = EtwSettings.IsTracingToSenderEnabled;
        private readonly bool isTracingToFileEnabled = EtwSettings.IsTracingToFileEnabled;

        /// <summary>
        /// Static and created once, written under a lock on it by every enqueuing thread; when file
        /// tracing is off this is StreamWriter.Null, so writes are discarded.
        /// </summary>
        private static readonly StreamWriter outputWriter = CreateOutputStream(EtwSettings.ActivityLogFile);

        private readonly ConcurrentQueue<IJsonDoc> eventQueue = new ConcurrentQueue<IJsonDoc>();
        private readonly int maxCount = EtwSettings.SendBufferMaxCount;
        private readonly double interval = EtwSettings.SendInterval;

        private EventSender()
        {
            sender = LogSenderFactory.CreateLogSender();
            // The due time and the period are both the interval in seconds; each tick runs Flush
            // on a thread-pool thread and blocks that thread until the batch is sent.
            timer = new Timer(Flush, this, TimeSpan.FromSeconds(interval), TimeSpan.FromSeconds(interval));
        }

        public static void Enqueue(IJsonDoc doc)
        {
            instance.Add(doc);
        }

        internal static void FlushBuffer()
        {
            instance.Flush();
        }

        internal static bool IsEmpty => instance.eventQueue.IsEmpty;

        private async void Add(IJsonDoc doc)
        {
            // With sender tracing off, nothing happens at all, not even the file copy.
            if (!isTracingToSenderEnabled)
            {
                return;
            }

            if (isTracingToFileEnabled)
            {
                lock (outputWriter)
                {
                    outputWriter.WriteLine(doc.GetDescription(string.Empty));
                    // Writing a newline with WriteLine leaves blank lines between entries;
                    // flushing each time keeps the file current.
                    outputWriter.WriteLine(Environment.NewLine);
                    outputWriter.Flush();
                }
            }

            if (failureCount > maxFailureCount)
            {
                return;
            }
            eventQueue.Enqueue(doc);
            // For example, with a limit of 100 the 101st queued document starts a flush, and the
            // caller does not wait for it.
            if (eventQueue.Count > maxCount)
            {
                await FlushAsync();
            }
        }

        private void Flush(object state = null)
        {
            FlushAsync().Wait();
        }

        private async Task FlushAsync()
        {
            if (failureCount > maxFailureCount)
            {
                return;
            }

            // Takes a snapshot of the count; documents added during the loop stay for the next
            // flush, and documents a concurrent flush takes first leave this batch shorter.
            var events = new IJsonDoc[eventQueue.Count];
            for (int i = 0; i < events.Length; i++)
            {
                if (!eventQueue.TryDequeue(out var doc))
                {
                    Array.Resize(ref events, i);
                    break;
                }
                events[i] = doc;
            }
            // Runs even when the batch is empty, as on a timer tick with nothing queued.
            var status = await sender.SendBatch(events);
            if (status != Status.Ok) 
            {
                failureCount++;
                // Failed documents return at the tail, behind any queued meanwhile, so the send
                // order can change.
                Array.ForEach(events, eventQueue.Enqueue);
            }
            else
            {
                failureCount = 0;
            }
        }

        public void Dispose()
        {
            // Only the timer stops; queued documents are not flushed and the file writer stays
            // open.
            try
            {
                timer.Dispose();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Returns StreamWriter.Null when file tracing is off, when the combined path has no
        /// directory part, or when creating the file fails, which is logged as warnings. Otherwise
        /// it creates the file under AppRoot, overwriting any existing one.
        /// </summary>
        private static StreamWriter CreateOutputStream(string logFile)
        {
            if(!EtwSettings.IsTracingToFileEnabled)
             {
                return StreamWriter.Null;
             }
            var filePath = string.Empty;
            try
            {
                filePath = Path.Combine(EtwSettings.AppRoot, logFile);
                var dir = Path.GetDirectoryName(filePath);
                if (string.IsNullOrWhiteSpace(dir))
                {
                    return StreamWriter.Null;
                }
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                return File.CreateText(filePath);
            }
            catch (Exception ex)
            {
                log.Warn($"Could not create file [{filePath}] , log file = [{logFile}]");
                log.Warn($"Error details : {ex.Message}");
            }

            return StreamWriter.Null;
        }
    }
}
