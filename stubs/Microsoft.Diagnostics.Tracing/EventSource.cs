// Stands in for Microsoft.Diagnostics.Tracing.EventSource (the EventSource package): a source hands its events, in
// process, to every EventListener that enabled it; payload names and types come from the [Event] method's parameters.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Microsoft.Diagnostics.Tracing
{
    public enum EventLevel
    {
        LogAlways,
        Critical,
        Error,
        Warning,
        Informational,
        Verbose
    }

    [Flags]
    public enum EventKeywords : long
    {
        None = 0,
        All = -1
    }

    public enum EventChannel : byte
    {
        None = 0,
        Admin = 16,
        Operational,
        Analytic,
        Debug
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EventSourceAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EventAttribute : Attribute
    {
        public EventAttribute(int eventId)
        {
            EventId = eventId;
        }

        public int EventId { get; }
        public EventLevel Level { get; set; }
        public EventChannel Channel { get; set; }
        public string Message { get; set; }
        public byte Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NonEventAttribute : Attribute
    {
    }

    public class EventSource
    {
        internal static readonly object Sync = new object();
        internal static readonly List<EventSource> Sources = new List<EventSource>();

        private readonly Dictionary<int, MethodInfo> events;
        private readonly Dictionary<EventListener, EventLevel> sessions = new Dictionary<EventListener, EventLevel>();
        private readonly List<EventCounter> counters = new List<EventCounter>();
        private float counterIntervalSec;

        protected EventSource()
        {
            var attribute = GetType().GetCustomAttribute<EventSourceAttribute>();
            Name = attribute?.Name ?? GetType().Name;
            // Only methods carrying [Event] become events here, so [NonEvent] changes nothing; the
            // library also turns unmarked instance methods into events with implicit IDs unless
            // they carry [NonEvent].
            events = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.GetCustomAttribute<EventAttribute>() != null)
                .ToDictionary(m => m.GetCustomAttribute<EventAttribute>().EventId);
            EventListener[] listeners;
            lock (Sync)
            {
                Sources.Add(this);
                listeners = EventListener.All.ToArray();
            }
            foreach (var listener in listeners)
            {
                listener.OnEventSourceCreated(this);
            }
        }

        public string Name { get; }

        public bool IsEnabled()
        {
            lock (Sync)
            {
                return sessions.Count > 0;
            }
        }

        /// <summary>
        /// Arguments are matched to the parameters of the [Event(eventId)] method.
        /// </summary>
        protected void WriteEvent(int eventId, params object[] args)
        {
            var method = events[eventId];
            var attribute = method.GetCustomAttribute<EventAttribute>();
            var names = method.GetParameters().Select(p => p.Name).ToList();
            Dispatch(new EventWrittenEventArgs(this, eventId, method.Name, attribute.Level, attribute.Version,
                attribute.Message, names, args));
        }

        /// <summary>
        /// Each EventData is read as the type of the event method's parameter at its position; a string is UTF-16
        /// with a terminating null counted in Size.
        /// </summary>
        protected unsafe void WriteEventCore(int eventId, int eventDataCount, EventData* data)
        {
            var parameters = events[eventId].GetParameters();
            var args = new object[eventDataCount];
            for (var i = 0; i < eventDataCount; i++)
            {
                var type = parameters[i].ParameterType;
                args[i] = type == typeof(string)
                    ? Marshal.PtrToStringUni(data[i].DataPointer, data[i].Size / 2 - 1)
                    : Marshal.PtrToStructure(data[i].DataPointer, type);
            }
            WriteEvent(eventId, args);
        }

        internal void WriteCounters(IDictionary<string, object> payload)
        {
            Dispatch(new EventWrittenEventArgs(this, -1, "EventCounters", EventLevel.LogAlways, 0, null,
                new[] { "Payload" }, new object[] { payload }));
        }

        internal void AddCounter(EventCounter counter)
        {
            float interval;
            lock (Sync)
            {
                counters.Add(counter);
                interval = counterIntervalSec;
            }
            counter.Start(interval);
        }

        /// <summary>
        /// The argument "EventCounterIntervalSec" sets how often the source's counters publish.
        /// </summary>
        internal void Enable(EventListener listener, EventLevel level, IDictionary<string, string> arguments)
        {
            // No OnEventCommand is raised here, while the library calls it on every enable and
            // disable.
            lock (Sync)
            {
                sessions[listener] = level;
                if (arguments != null && arguments.TryGetValue("EventCounterIntervalSec", out var text))
                {
                    counterIntervalSec = float.Parse(text, CultureInfo.InvariantCulture);
                }
            }
            StartCounters();
        }

        internal void Disable(EventListener listener)
        {
            lock (Sync)
            {
                if (!sessions.Remove(listener) || sessions.Count > 0)
                {
                    return;
                }
                counterIntervalSec = 0;
            }
            StartCounters();
        }

        private void StartCounters()
        {
            EventCounter[] current;
            float interval;
            lock (Sync)
            {
                current = counters.ToArray();
                interval = counterIntervalSec;
            }
            foreach (var counter in current)
            {
                counter.Start(interval);
            }
        }

        /// <summary>
        /// A listener receives the events at or below the level it enabled (LogAlways: all of them).
        /// </summary>
        private void Dispatch(EventWrittenEventArgs args)
        {
            KeyValuePair<EventListener, EventLevel>[] targets;
            lock (Sync)
            {
                targets = sessions.ToArray();
            }
            foreach (var target in targets)
            {
                if (target.Value == EventLevel.LogAlways || args.Level <= target.Value)
                {
                    target.Key.OnEventWritten(args);
                }
            }
        }

        protected internal struct EventData
        {
            public IntPtr DataPointer { get; set; }
            public int Size { get; set; }
        }
    }

    public class EventWrittenEventArgs : EventArgs
    {
        internal EventWrittenEventArgs(EventSource eventSource, int eventId, string eventName, EventLevel level,
            byte version, string message, IList<string> payloadNames, object[] payload)
        {
            EventSource = eventSource;
            EventId = eventId;
            EventName = eventName;
            Level = level;
            Version = version;
            Message = message;
            PayloadNames = new ReadOnlyCollection<string>(payloadNames);
            Payload = new ReadOnlyCollection<object>(payload);
        }

        public EventSource EventSource { get; }
        public int EventId { get; }
        public string EventName { get; }
        public EventLevel Level { get; }
        public byte Version { get; }
        public string Message { get; }
        public ReadOnlyCollection<string> PayloadNames { get; }
        public ReadOnlyCollection<object> Payload { get; }

        /// <summary>
        /// Nothing here sets a thread's activity id, so every event carries the empty one.
        /// </summary>
        public Guid ActivityId => Guid.Empty;
    }
}
