/*
 * Defines the event source the listener subscribes to and the ids and payload layouts of its
 * events. Ids 1 to 5 are logger/message log events at descending severity, and ids 6 to 15 are
 * start/stop pairs carrying ticks, thread id, session id, provider and table. Id 16 marks the end
 * of work, and a throughput counter reports aggregated byte metrics. The paired events go through
 * WriteCustomEvent overloads that pin their string arguments and hand WriteEventCore one data
 * descriptor per payload field, in parameter order.
 */
using Microsoft.Diagnostics.Tracing;

namespace Fenbeno.Connectors.Container.Tracing
{
    [EventSource(Name = "Fenbeno-DotNetContainer-Logs")]
    public sealed class EtwEventSource : EventSource
    {
        /// <summary>
        /// Registered with this source; its values are aggregated and reported as counter events at
        /// the interval the listener requests.
        /// </summary>
        private readonly EventCounter throughputCounter;

        internal EtwEventSource()
        {
            throughputCounter = new EventCounter("ThroughputCounter", this);
        }

        /// <summary>
        /// The number in each Event attribute must equal the id passed to WriteEvent, since
        /// EventSource ties payload and metadata to the event through that number; IsEnabled skips
        /// the write when no listener has enabled the source.
        /// </summary>
        [Event(1, Level = EventLevel.Critical)]
        public void Fatal(string logger, string message)
        {
            if (IsEnabled())
                WriteEvent(1, logger, message);
        }
        
        [Event(2, Level = EventLevel.Error)]
        public void Error(string logger, string message)
        {
            if (IsEnabled())
                WriteEvent(2, logger, message);
        }
        
        [Event(3, Level = EventLevel.Warning)]
        public void Warn(string logger, string message)
        {
            if (IsEnabled())
                WriteEvent(3, logger, message);
        }
        
        [Event(4, Level = EventLevel.Informational)]
        public void Info(string logger, string message)
        {
            if (IsEnabled())
                WriteEvent(4, logger, message);
        }
        
        [Event(5, Level = EventLevel.Verbose)]
        public void Debug(string logger, string message)
        {
            if (IsEnabled())
                WriteEvent(5, logger, message);
        }

        /// <summary>
        /// The paired events take ticks, threadId and sessionId first, and the listener reads these
        /// by parameter name. Each stop's id must be exactly one above its start's id, because the
        /// listener pairs them by subtracting one.
        /// </summary>
        [Event(6, Level = EventLevel.Verbose, Channel = EventChannel.Debug)]
        public void ConnectorOpenStart(long ticks, int threadId, string sessionId, string provider, string table)
        {
            // No IsEnabled check here because WriteCustomEvent makes it before doing any work.
            WriteCustomEvent(6, ticks, threadId, sessionId, provider, table);
        }

        [Event(7, Level = EventLevel.Verbose, Channel = EventChannel.Debug)]
        public void ConnectorOpenStop(long ticks, int threadId, string sessionId, string provider, string table)
        {
            WriteCustomEvent(7, ticks, threadId, sessionId, provider, table);
        }

        [Event(8, Level = EventLevel.Verbose, Channel = EventChannel.Debug)]
        public void ConnectorReadStart(long ticks, int threadId, string sessionId, string provider, string table)
        {
            WriteCustomEvent(8, ticks, threadId, sessionId, provider, table);
        }

        /// <summary>
        /// Adds message and size, so it uses the seven-argument writer; the listener leaves both in
        /// the record's payload.
        /// </summary>
        [Event(9, Level = EventLevel.Verbose, Channel = EventChannel.Debug)]
        public void ConnectorReadStop(long ticks, int threadId, string sessionId, string provider, string table,
            string message, int size)
        {
            WriteCustomEvent(9, ticks, threadId, sessionId, provider, table, message, size);
        }

        [Event(10, Level = EventLevel.Verbose, Channel = EventChannel.Debug)]
        public void DataReaderStart(long ticks, int threadId, string sessionId, string provider, string table)
        {
            WriteCustomEvent(10, ticks, threadId, sessionId, provider, table);
        }

        /// <summary>
        /// Adds message, so it uses the six-argument writer.
        /// </summary>
        [Event(11, Level = EventLevel.Verbose, Channel = EventChannel.Debug)]
        public void DataReaderStop(long ticks, int threadId, string sessionId, string provider, string table,
            string message)
        {
            WriteCustomEvent(11, ticks, threadId, sessionId, provider, table, message);
        }

        [Event(12, Level = EventLevel.Verbose, Channel = EventChannel.Debug)]
        public void BufferStart(long ticks, int threadId, string sessionId, string provider, string table)
        {
            WriteCustomEvent(12, ticks, threadId, sessionId, provider, table);
        }

        [Event(13, Level = EventLevel.Verbose, Channel = EventChannel.Debug)]
        public void BufferStop(long ticks, int threadId, string sessionId, string provider, string table)
        {
            WriteCustomEvent(13, ticks, threadId, sessionId, provider, table);
        }

        [Event(14, Level = EventLevel.Verbose, Channel = EventChannel.Debug)]
        public void DataConnectorWrapperStart(long ticks, int threadId, string sessionId, string provider,
            string table)
        {
            WriteCustomEvent(14, ticks, threadId, sessionId, provider, table);
        }

        [Event(15, Level = EventLevel.Verbose, Channel = EventChannel.Debug)]
        public void DataConnectorWrapperStop(long ticks, int threadId, string sessionId, string provider, string table)
        {
            WriteCustomEvent(15, ticks, threadId, sessionId, provider, table);
        }
        
        /// <summary>
        /// LogAlways passes any level filter; the listener recognises this id and discards the
        /// event.
        /// </summary>
        [Event(16, Level = EventLevel.LogAlways)]
        public void EndOfWork()
        {
            if (IsEnabled())
                WriteEvent(16);
        }

        /// <summary>
        /// NonEvent keeps this method out of the manifest; its values go into the counter's
        /// statistics rather than out as separate events.
        /// </summary>
        [NonEvent]
        public void ThroughputWrite(float bytesSent)
        {
            if (IsEnabled())
                throughputCounter.WriteMetric(bytesSent);
        }

        /// <summary>
        /// Writes through WriteEventCore with hand-built descriptors instead of the object-array
        /// WriteEvent overload. Descriptor order must match the calling event method's parameter
        /// order, because the payload is decoded by position.
        /// </summary>
        [NonEvent]
        private unsafe void WriteCustomEvent(int eventId, long arg1, int arg2, string arg3, string arg4, string arg5)
        {
            if (!IsEnabled()) return;
            // Null strings become empty, so every string descriptor points at a null-terminated
            // buffer.
            if (arg3 == null)
                arg3 = string.Empty;
            if (arg4 == null)
                arg4 = string.Empty;
            if (arg5 == null)
                arg5 = string.Empty;

            // fixed pins the strings so the pointers stay valid until WriteEventCore returns.
            fixed (char* string3Bytes = arg3)
            fixed (char* string4Bytes = arg4)
            fixed (char* string5Bytes = arg5)
            {
                // Stack memory is enough because the descriptors are only read during the
                // synchronous WriteEventCore call.
                var descrs = stackalloc EventData[5];
                // arg1 and arg2 are parameters living on the stack, so their addresses can be
                // taken without pinning; a long takes 8 bytes and an int takes 4.
                descrs[0].DataPointer = (System.IntPtr)(&arg1);
                descrs[0].Size = 8;

                descrs[1].DataPointer = (System.IntPtr)(&arg2);
                descrs[1].Size = 4;

                descrs[2].DataPointer = (System.IntPtr)string3Bytes;
                // Strings are UTF-16 with two bytes per char plus the terminator: "abc" gives (3 +
                // 1) * 2 = 8 bytes.
                descrs[2].Size = (arg3.Length + 1) * 2;

                descrs[3].DataPointer = (System.IntPtr)string4Bytes;
                descrs[3].Size = (arg4.Length + 1) * 2;

                descrs[4].DataPointer = (System.IntPtr)string5Bytes;
                descrs[4].Size = (arg5.Length + 1) * 2;

                // The count passed must equal the number of filled descriptors.
                WriteEventCore(eventId, 5, descrs);
            }
        }

        /// <summary>
        /// Same scheme with a sixth string field that carries the message.
        /// </summary>
        [NonEvent]
        private unsafe void WriteCustomEvent(int eventId, long arg1, int arg2, string arg3, string arg4, string arg5,
            string arg6)
        {
            if (!IsEnabled()) return;
            if (arg3 == null)
                arg3 = string.Empty;
            if (arg4 == null)
                arg4 = string.Empty;
            if (arg5 == null)
                arg5 = string.Empty;
            if (arg6 == null)
                arg6 = string.Empty;
            fixed (char* string3Bytes = arg3)
            fixed (char* string4Bytes = arg4)
            fixed (char* string5Bytes = arg5)
            fixed (char* string6Bytes = arg6)
            {
                // Six descriptors, one per payload field in parameter order.
                var descrs = stackalloc EventData[6];
                descrs[0].DataPointer = (System.IntPtr)(&arg1);
                descrs[0].Size = 8;

                descrs[1].DataPointer = (System.IntPtr)(&arg2);
                descrs[1].Size = 4;

                descrs[2].DataPointer = (System.IntPtr)string3Bytes;
                descrs[2].Size = (arg3.Length + 1) * 2;

                descrs[3].DataPointer = (System.IntPtr)string4Bytes;
                descrs[3].Size = (arg4.Length + 1) * 2;

                descrs[4].DataPointer = (System.IntPtr)string5Bytes;
                descrs[4].Size = (arg5.Length + 1) * 2;

                descrs[5].DataPointer = (System.IntPtr)string6Bytes;
                descrs[5].Size = (arg6.Length + 1) * 2;
                WriteEventCore(eventId, 6, descrs);
            }
        }

        /// <summary>
        /// Same scheme with the message string followed by a trailing int size.
        /// </summary>
        [NonEvent]
        private unsafe void WriteCustomEvent(int eventId, long arg1, int arg2, string arg3, string arg4, string arg5,
            string arg6, int arg7)
        {
            if (!IsEnabled()) return;
            if (arg3 == null)
                arg3 = string.Empty;
            if (arg4 == null)
                arg4 = string.Empty;
            if (arg5 == null)
                arg5 = string.Empty;
            if (arg6 == null)
                arg6 = string.Empty;
            fixed (char* string3Bytes = arg3)
            fixed (char* string4Bytes = arg4)
            fixed (char* string5Bytes = arg5)
            fixed (char* string6Bytes = arg6)
            {
                // Seven descriptors: long, int, four strings, then the int.
                EventData* descrs = stackalloc EventData[7];
                descrs[0].DataPointer = (System.IntPtr)(&arg1);
                descrs[0].Size = 8;

                descrs[1].DataPointer = (System.IntPtr)(&arg2);
                descrs[1].Size = 4;

                descrs[2].DataPointer = (System.IntPtr)string3Bytes;
                descrs[2].Size = (arg3.Length + 1) * 2;

                descrs[3].DataPointer = (System.IntPtr)string4Bytes;
                descrs[3].Size = (arg4.Length + 1) * 2;

                descrs[4].DataPointer = (System.IntPtr)string5Bytes;
                descrs[4].Size = (arg5.Length + 1) * 2;

                descrs[5].DataPointer = (System.IntPtr)string6Bytes;
                descrs[5].Size = (arg6.Length + 1) * 2;

                // arg7 is a stack parameter too, so its address stays valid through the call, and
                // its size is 4 bytes.
                descrs[6].DataPointer = (System.IntPtr)(&arg7);
                descrs[6].Size = 4;

                WriteEventCore(eventId, 7, descrs);
            }
        }
    }
}
