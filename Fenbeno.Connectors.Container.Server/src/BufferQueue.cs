using System;
using System.Collections.Concurrent;
using System.Threading;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Container.Tracing;

namespace Fenbeno.Connectors.Container.Server
{
    /// <summary>
    /// The data blocks of one session, between the reader that fills it and the client that empties it. It holds at
    /// most Settings.MaxBufferSize blocks, so a reader ahead of its client waits; both sides stop when the session's
    /// token is cancelled.
    /// </summary>
    public class BufferQueue : IDisposable
    {
        private readonly BlockingCollection<byte[]> buffers = new BlockingCollection<byte[]>(Settings.MaxBufferSize);
        private readonly string sessionId;
        private readonly string provider;
        private readonly string table;
        private readonly CancellationToken token;

        public BufferQueue(string sessionId, string provider, string table, CancellationToken token)
        {
            this.sessionId = sessionId;
            this.provider = provider;
            this.table = table;
            this.token = token;
        }

        /// <summary>
        /// True once adding is complete and every block was taken.
        /// </summary>
        public bool IsCompleted => buffers.IsCompleted;

        public void Enqueue(byte[] buffer)
        {
            EtwTracer.Log.BufferStart(sessionId, provider, table);
            buffers.Add(buffer, token);
            EtwTracer.Log.BufferStop(sessionId, provider, table);
        }

        /// <summary>
        /// Waits for the next block; an empty block when adding completed meanwhile.
        /// </summary>
        public byte[] Dequeue()
        {
            return buffers.TryTake(out var buffer, Timeout.Infinite, token) ? buffer : new byte[0];
        }

        public void CompleteAdding()
        {
            buffers.CompleteAdding();
        }

        public void Dispose()
        {
            buffers.Dispose();
        }
    }
}
