// Stands in for Microsoft.Diagnostics.Tracing.EventSource (the EventSource package): the listener side of the
// in-process dispatch.
using System;
using System.Collections.Generic;

namespace Microsoft.Diagnostics.Tracing
{
    public abstract class EventListener : IDisposable
    {
        internal static readonly List<EventListener> All = new List<EventListener>();

        /// <summary>
        /// Announces every source that already exists; sources created later announce themselves.
        /// </summary>
        protected EventListener()
        {
            EventSource[] sources;
            lock (EventSource.Sync)
            {
                All.Add(this);
                sources = EventSource.Sources.ToArray();
            }
            foreach (var source in sources)
            {
                OnEventSourceCreated(source);
            }
        }

        protected internal virtual void OnEventSourceCreated(EventSource eventSource)
        {
        }

        protected internal abstract void OnEventWritten(EventWrittenEventArgs eventData);

        /// <summary>
        /// matchAnyKeyword is ignored here, so keywords filter nothing; the library delivers only
        /// events that match the keywords.
        /// </summary>
        public void EnableEvents(EventSource eventSource, EventLevel level, EventKeywords matchAnyKeyword,
            IDictionary<string, string> arguments)
        {
            eventSource.Enable(this, level, arguments);
        }

        public void DisableEvents(EventSource eventSource)
        {
            eventSource.Disable(this);
        }

        public virtual void Dispose()
        {
            EventSource[] sources;
            lock (EventSource.Sync)
            {
                All.Remove(this);
                sources = EventSource.Sources.ToArray();
            }
            foreach (var source in sources)
            {
                source.Disable(this);
            }
        }
    }
}
