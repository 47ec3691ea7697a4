/*
 * Builds the record for a stop event of a paired activity and joins it with its start.
 * FromEventData copies the event's named payload into a dictionary and lifts ticks, threadId and
 * sessionId out of it into typed fields. It then asks the getPrev callback for the matching start
 * record to derive the start time and duration. GetDescription renders the record as prefixed text
 * lines, and ToJson serializes it through its JsonProperty-marked properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Diagnostics.Tracing;
using Newtonsoft.Json;

namespace Fenbeno.Connectors.Container.Tracing
{
    [JsonObject]
    public class ActivityEndInfo : IJsonDocWithPayLoad
    {
        /// <summary>
        /// getPrev receives the sessionId and returns the matching start record or null; the
        /// listener's callback also removes that record, so each start is consumed by at most one
        /// stop.
        /// </summary>
        internal static ActivityEndInfo FromEventData(EventWrittenEventArgs eventData, Func<string, ActvityStartInfo> getPrev)
        {
            var result = new ActivityEndInfo()
            {
                ActivityName = EtwEventListener.EventIdToTaskMap[(Tasks)eventData.EventId],
                ActivityState = "Ended",
                ActivityId = eventData.ActivityId.ToString(),
                Version = eventData.Version,
                Level = eventData.Level.ToString(),
                Payload = new Dictionary<string, object>()
            };
            // Payload names and values are parallel lists, so index i pairs a name with its value;
            // a repeated name keeps the later value.
            for (int i = 0; i < eventData.PayloadNames.Count; i++)
            {
                result.Payload[eventData.PayloadNames[i]] = eventData.Payload[i];
            }

            object ticks;
            // The three fields below are removed from Payload so they are not output twice; a
            // missing entry leaves the local null, which the nullable casts turn into 0, or a null
            // id for sessionId.
            if (result.Payload.TryGetValue("ticks", out ticks))
            {
                result.Payload.Remove("ticks");
            }
            var longTicks = (long?) ticks ?? 0;

            object threadId;
            if (result.Payload.TryGetValue("threadId", out threadId))
            {
                result.Payload.Remove("threadId");
            }
            result.ThreadId = (int?) threadId ?? 0;
            
            object  sessionId;
            if (result.Payload.TryGetValue("sessionId", out sessionId))
            {
                result.Payload.Remove("sessionId");
            }
            var  key = (string)sessionId;
            // ActivityId ends up as the sessionId, replacing the event's ActivityId set above, so
            // start and stop records share the value used as the pairing key.
            result.ActivityId = key;

        
            var startInfo = getPrev?.Invoke(key);
            // Duration is stop ticks minus start ticks: start 10,000,000 and stop 25,000,000 give
            // 15,000,000 ticks, stored as 1500 ms. Without a start record the duration is zero and
            // StartTime is tick 0 in UTC.
            var duration = startInfo!= null ? new TimeSpan(longTicks - startInfo.Ticks) : TimeSpan.Zero;
            var startTime = startInfo != null ? new DateTime(startInfo.Ticks, DateTimeKind.Utc) : new DateTime(0, DateTimeKind.Utc);
            result.StartTime = startTime;
            result.Timestamp = new DateTime(longTicks, DateTimeKind.Utc);
            result.Duration = duration.TotalMilliseconds;
            return result;
        }
        /// <summary>
        /// Output has one prefixed line each for name and state, id, thread, timestamp, start time
        /// and duration, then a last line of "key= [value]; " pairs; both times are shown in local
        /// time though stored in UTC.
        /// </summary>
        public string GetDescription(string prefix)
        {
            var builder = new StringBuilder(prefix)
                .Append(ActivityName)
                .Append(' ')
                .Append(ActivityState)
                .Append(Environment.NewLine)
                .Append(prefix)
                .Append($"ActivityId= [{ActivityId}]")
                .Append(Environment.NewLine)
                .Append(prefix)
                .Append($"ThreadId= [{ThreadId}]; ")
                .Append(Environment.NewLine)
                .Append(prefix)
                .Append($"Timestamp = [{Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff")}]")
                .Append(Environment.NewLine)
                .Append(prefix)
                .Append($"Started: [{StartTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff")}]")
                .Append(Environment.NewLine)
                .Append(prefix)
                .Append($"Lasted [{Duration}] ms")
                .Append(Environment.NewLine)
                .Append(prefix);

            foreach (var item in Payload)
            {
                builder.Append($"{item.Key}= [{item.Value}]; ");
            }

            return builder.ToString();
        }
        
        public string ToJson() => Utility.ToJsonSerialize(this);

        [JsonProperty]
        public string ActivityName { get; set; }

        [JsonProperty]
        public string ActivityState { get; set; }

        [JsonProperty("@timestamp")]
        public DateTime Timestamp { get; set; }

        [JsonProperty]
        public string ActivityId { get; set; }

        [JsonProperty]
        public int ThreadId { get; set; }

        [JsonProperty]
        public byte Version { get; set; }

        [JsonProperty]
        public string Level { get; set; }

        [JsonProperty]
        public IDictionary<string, object> Payload { get; set; }

        [JsonProperty]
        public DateTime StartTime { get; set; }

        [JsonProperty]
        public double Duration { get; set; }
    }
}
