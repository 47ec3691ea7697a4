/*
 * Listens to the connector's event source and turns its events into records for EventSender. When
 * the source named "Fenbeno-DotNetContainer-Logs" appears and tracing is enabled, it enables all
 * its events and asks for counter reports at the configured interval. Each written event is routed
 * by kind: counter reports become metrics and events in the paired range become start or end
 * records. The end-of-work event is dropped, and any other event goes out as an unknown activity.
 * Start records wait in a shared static dictionary until the stop one id above them consumes them.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using Microsoft.Diagnostics.Tracing;

namespace Fenbeno.Connectors.Container.Tracing
{
    public class EtwEventListener : EventListener
    {

        /// <summary>
        /// Id that EventSource uses for its own manifest event, which carries no activity data.
        /// </summary>
        private const int manifestEventId = 65534;
        private const string eventSourceName = "Fenbeno-DotNetContainer-Logs";
        /// <summary>
        /// Read from settings once per listener instance.
        /// </summary>
        private readonly int intervalSec = EtwSettings.EventCounterIntervalSec;
        private readonly bool isTracingEnabled = EtwSettings.IsTracingEnabled;
        private const string eventCounterIntervalSec = "EventCounterIntervalSec";
        private const string eventCountersEvent = "EventCounters";

        /// <summary>
        /// Start records keyed "sessionId_startEventId", each removed when its stop pairs with it; a
        /// later start with the same key overwrites an earlier one still unpaired.
        /// </summary>
        private static readonly IDictionary<string, ActvityStartInfo> startRecords =
            new ConcurrentDictionary<string, ActvityStartInfo>();
        
        /// <summary>
        /// A start task and its stop task map to the same name, so both records carry one activity
        /// name; a lookup on an id outside this map throws.
        /// </summary>
        public static readonly Dictionary<Tasks, string> EventIdToTaskMap = new Dictionary<Tasks, string>(5)
        {
            { Tasks.ConnectorOpenStart,  "ConnectorOpen" },
            { Tasks.ConnectorOpenStop,   "ConnectorOpen" },
            { Tasks.ConnectorReadStart,  "ConnectorRead" },
            { Tasks.ConnectorReadStop,   "ConnectorRead" },
            { Tasks.DataReaderStart,     "DataReader"    },
            { Tasks.DataReaderStop,      "DataReader"    },
            { Tasks.BufferStart,         "Buffer"        },
            { Tasks.BufferStop,          "Buffer"        },
            { Tasks.DataConnectorWrapperStart, "DataConnectorWrapper"},
            { Tasks.DataConnectorWrapperStop, "DataConnectorWrapper"},
        };

        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            if ( isTracingEnabled 
                 && eventSourceName.Equals(eventSource.Name, System.StringComparison.InvariantCultureIgnoreCase ))
            {
                // LogAlways as the level, together with all keywords, lets every event through;
                // the argument under "EventCounterIntervalSec" sets how often counters are
                // reported as "EventCounters" events.
                EnableEvents(eventSource, EventLevel.LogAlways, EventKeywords.All, new Dictionary<string, string>{{eventCounterIntervalSec, intervalSec.ToString() }});
            }

            base.OnEventSourceCreated(eventSource);
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            // Also guards sources enabled by other listeners, since this callback fires for every
            // enabled source.
            if (!isTracingEnabled)
            {
                return;
            }

            if (eventData.EventId == manifestEventId)
            {
                return;
            }
            
            if (eventCountersEvent.Equals(eventData.EventName, System.StringComparison.OrdinalIgnoreCase) )
            {
                HandleCounters(eventData);
                return;
            }

            //well-defined logical actvities that are bound by the connector code
            var offsetId = eventData.EventId - (int) Tasks.ConnectorOpenStart;
            // Paired events occupy the contiguous range from ConnectorOpenStart to
            // DataConnectorWrapperStop, with starts at even offsets. For example, an event three
            // above ConnectorOpenStart has offset 3, which is odd, so it is a stop paired with the
            // start one below it. Ids below the range give a negative offset and fall through to
            // the later branches.
            var maxOffsetId = (int) Tasks.DataConnectorWrapperStop - (int) Tasks.ConnectorOpenStart;
            //these are not boudnd by begin - end rule, the opertional response to these events should be different
            var endOfWorkEventId = (int) Tasks.EndOfWork;
            if ((offsetId >= 0 && offsetId <= maxOffsetId) && offsetId % 2 == 0)
            {
                HandleActivityStart(eventData);
            }
            else if((offsetId >= 0 && offsetId <= maxOffsetId) && offsetId % 2 == 1)
            {
                HandleActivityStop(eventData);
            }
            else if (eventData.EventId == endOfWorkEventId)
            {
                /*do nothing*/
            }
            else
            {
                //events that are not bound by begin..end are pushed down into a different bucket.
                HandleUnknownEvents(eventData);
            }
        }

        private static void HandleCounters(EventWrittenEventArgs eventData)
        {           
            EventSender.Enqueue(MetricsCounter.FromEventData(eventData));
        }

        private static void HandleUnknownEvents(EventWrittenEventArgs eventData)
        {
            EventSender.Enqueue(UnknownActivity.FromEventData(eventData));
        }

        private static void HandleActivityStart(EventWrittenEventArgs eventData)
        {
            var startInfo = ActvityStartInfo.FromEventData(eventData);
            // The key combines the sessionId with the start id, so activities of different kinds
            // in one session don't collide.
            var key = $"{startInfo.ActivityId}_{eventData.EventId}" ;
            startRecords[key] = startInfo;
            
            EventSender.Enqueue(startInfo);
        }

        private static void HandleActivityStop(EventWrittenEventArgs eventData)
        {
            var stopEventId = eventData.EventId;
            // The callback runs inside FromEventData with the stop's sessionId; subtracting one
            // from the stop id gives the start id, which rebuilds the key the start handler
            // stored.
            EventSender.Enqueue(ActivityEndInfo.FromEventData(eventData, activityId =>
            {
                ActvityStartInfo startTask;
                var key = $"{activityId}_{stopEventId -1}" ;
                startRecords.TryGetValue(key , out startTask);
                // Removing the entry keeps the dictionary from growing; a repeated stop then finds
                // no start and gets zero duration.
                startRecords.Remove(key);
                return startTask;
            }));
        }
    }
}
