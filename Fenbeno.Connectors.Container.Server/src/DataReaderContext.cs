/*
 * Holds one read session's identity and log context together with the BufferQueue that a
 * DataReader fills. Consumers call ReadData to dequeue buffers until IsCompleted, and Dispose
 * releases the queue once.
 */
using System;using System.Collections.Generic;using System.Threading;

namespace Fenbeno.Connectors.Container.Server
{
    public class DataReaderContext : ISessionContext, IDisposable
    {
        public bool IsDisposed { get; private set; }


        public string Provider { get; }

        public IReadOnlyDictionary<string, object> LogContext { get; }

        public string Table { get; }
        public string SessionId { get; }
        public Statistics Stats { get; }

        public DataReaderContext(string sessionId, string provider, string table, CancellationToken token, IReadOnlyDictionary<string, object> logContext)
        {
            // The queue shares the session, provider, table and cancellation token, so cancelling
            // the read also reaches the queue.
            BufferQueue = new BufferQueue(sessionId, provider, table, token);

            SessionId = sessionId;
            Provider = provider;
            Table = table;
            LogContext = logContext;
            Stats = new Statistics(0f, 0);
        }

        public BufferQueue BufferQueue { get; }

        public bool IsCompleted => BufferQueue.IsCompleted;

        public void Dispose()
        {
            // Repeated calls return early, so the queue is disposed only once.
            if (IsDisposed)
            {
                return;
            }

            IsDisposed = true;
            BufferQueue.Dispose();
        }

        public byte[] ReadData()
        {
            return BufferQueue.Dequeue();
        }
    }

}
