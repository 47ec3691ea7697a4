/*
 * Forwards connector lifecycle events to an EtwEventSource, stamping each one with the current UTC
 * time in ticks and the caller's native Win32 thread id. The stages come as Start/Stop pairs:
 * connector open, connector read, data reader, buffer and data connector wrapper. Only the read
 * and data reader Stop events carry a message, and only the read Stop carries a size. The
 * constructor is private, so callers use one of the two static instances: TestLog forwards every
 * event, while Log is an EmptyLogger whose overrides do nothing. ThroughputWrite passes its value
 * through without a timestamp or thread id.
 */
using System;
using System.Runtime.InteropServices;

namespace Fenbeno.Connectors.Container.Tracing
{
    public class EtwTracer
    {
        /// <summary>
        /// Calls the Windows API directly, so the id is the operating-system thread id, which
        /// differs from Thread.ManagedThreadId; ExactSpelling stops the runtime from probing for A-
        /// or W-suffixed names.
        /// </summary>
        [DllImport("Kernel32", EntryPoint = "GetCurrentThreadId", ExactSpelling = true)]
        public static extern int GetCurrentWin32ThreadId();

        /// <summary>
        /// Each instance builds its own event source, including the EmptyLogger behind Log, because
        /// derived instances run this initializer too.
        /// </summary>
        private readonly EtwEventSource eventSource = new EtwEventSource();

        private EtwTracer()
        {
        }

        public virtual void ConnectorOpenStart(string sessionId, string provider, string table)
        {
            var nativeThreadId = GetCurrentWin32ThreadId();
            // DateTimeOffset.UtcNow.Ticks and the DateTime.UtcNow.Ticks used by the other methods
            // count the same 100-nanosecond units since 0001-01-01 UTC, so all events share one
            // time scale.
            var ticks = DateTimeOffset.UtcNow.Ticks;
            eventSource.ConnectorOpenStart(ticks, nativeThreadId, sessionId, provider, table);
        }

        public virtual void ConnectorOpenStop(string sessionId, string provider, string table)
        {
            var win32ThreadId = GetCurrentWin32ThreadId();
            var ts = DateTime.UtcNow.Ticks;
            eventSource.ConnectorOpenStop(ts, win32ThreadId, sessionId, provider, table);
        }

        public virtual void ConnectorReadStart(string sessionId, string provider, string table)
        {
            var win32ThreadId = GetCurrentWin32ThreadId();
            var ts = DateTime.UtcNow.Ticks;
            eventSource.ConnectorReadStart(ts, win32ThreadId, sessionId, provider, table);
        }

        public virtual void ConnectorReadStop(string sessionId, string provider, string table, string message, int size)
        {
            var ts = DateTime.UtcNow.Ticks;
            var win32ThreadId = GetCurrentWin32ThreadId();
            eventSource.ConnectorReadStop(ts, win32ThreadId, sessionId, provider, table, message, size);
        }

        public virtual void DataReaderStart(string sessionId, string provider, string table)
        {
            var ts = DateTime.UtcNow.Ticks;
            var win32ThreadId = GetCurrentWin32ThreadId();
            eventSource.DataReaderStart(ts, win32ThreadId, sessionId, provider, table);
        }

        public virtual void DataReaderStop(string sessionId, string provider, string table, string message)
        {
            var ts = DateTime.UtcNow.Ticks;
            var win32ThreadId = GetCurrentWin32ThreadId();
            eventSource.DataReaderStop(ts, win32ThreadId, sessionId, provider, table, message);
        }

        public virtual void BufferStart(string sessionId, string provider, string table)
        {
            var ts = DateTime.UtcNow.Ticks;
            var win32ThreadId = GetCurrentWin32ThreadId();
            eventSource.BufferStart(ts, win32ThreadId, sessionId, provider, table);
        }

        public virtual void BufferStop(string sessionId, string provider, string table)
        {
            var ts = DateTime.UtcNow.Ticks;
            var win32ThreadId = GetCurrentWin32ThreadId();
            eventSource.BufferStop(ts, win32ThreadId, sessionId, provider, table);
        }

        public virtual void DataConnectorWrapperStart(string sessionId, string provider, string table)
        {
            var ts = DateTime.UtcNow.Ticks;
            var win32ThreadId = GetCurrentWin32ThreadId();
            eventSource.DataConnectorWrapperStart(ts, win32ThreadId, sessionId, provider, table);
        }

        public virtual void DataConnectorWrapperStop(string sessionId, string provider, string table)
        {
            var ts = DateTime.UtcNow.Ticks;
            var win32ThreadId = GetCurrentWin32ThreadId();
            eventSource.DataConnectorWrapperStop(ts, win32ThreadId, sessionId, provider, table);
        }

        /// <summary>
        /// Unlike the lifecycle events, no timestamp or thread id is added here.
        /// </summary>
        public virtual void ThroughputWrite(float bytesSent)
        {
            eventSource.ThroughputWrite(bytesSent);
        }

        public static readonly EtwTracer TestLog = new EtwTracer();
        /// <summary>
        /// Static fields initialize in order, so TestLog exists before Log; code whose events must
        /// reach the event source has to use TestLog.
        /// </summary>
        public static readonly EtwTracer Log = new EmptyLogger();

        /// <summary>
        /// Overrides every virtual method with an empty body, so calls on Log never reach the event
        /// source, although one is still constructed.
        /// </summary>
        private class EmptyLogger : EtwTracer
        {
            public override void ConnectorOpenStart(string sessionId, string provider, string table)
            {
            }

            public override void ConnectorOpenStop(string sessionId, string provider, string table)
            {
            }

            public override void ConnectorReadStart(string sessionId, string provider, string table)
            {
            }

            public override void ConnectorReadStop(string sessionId, string provider, string table, string message, int size)
            {
            }

            public override void DataReaderStart(string sessionId, string provider, string table)
            {
            }

            public override void DataReaderStop(string sessionId, string provider, string table, string message)
            {
            }

            public override void BufferStart(string sessionId, string provider, string table)
            {
            }

            public override void BufferStop(string sessionId, string provider, string table)
            {
            }

            public override void DataConnectorWrapperStart(string sessionId, string provider, string table)
            {
            }

            public override void DataConnectorWrapperStop(string sessionId, string provider, string table)
            {
            }

            public override void ThroughputWrite(float bytesSent)
            {
            }
        }
    }
}
