/*
 * Builds the record for a start event of a paired activity. FromEventData copies the named payload
 * and lifts ticks, threadId and sessionId into typed fields. It also keeps the raw ticks so that
 * the matching stop can compute a duration. The listener stores the result until that stop
 * arrives, and GetDescription and ToJson render the same record as prefixed text or JSON.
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
    public class ActvityStartInfo : IJsonDocWithPayLoad
    {
        /// <summary>
        /// ActivityName comes from the listener's task map, so the event id cast to Tasks must be a
        /// key there or the lookup throws.
        /// </summary>
        public static ActvityStartInfo FromEventData(EventWrittenEventArgs eventData)
        {
            var result = new ActvityStartInfo()
            {
                ActivityName = EtwEventListener.EventIdToTaskMap[(Tasks) eventData.EventId],
                ActivityState = "Started",
                ActivityId = eventData.ActivityId.ToString(),
                Version = eventData.Version,
                Level = eventData.Level.ToString(),
                Payload = new Dictionary<string, object>()
            };
            // Names and values are parallel lists paired by index; a repeated name keeps the later
            // value.
            for (int i = 0; i < eventData.PayloadNames.Count; i++)
            {
                result.Payload[eventData.PayloadNames[i]] = eventData.Payload[i];
            }

            // Removed from Payload so it isn't repeated; a missing ticks entry gives 0, which is a
            // timestamp at tick 0 in UTC.
            object ticks;
            if (result.Payload.TryGetValue("ticks", out ticks))
            {
                result.Payload.Remove("ticks");
            }

            var longTicks = (long?) ticks ?? 0;
            var timestamp = new DateTime(longTicks, DateTimeKind.Utc);
            result.Timestamp = timestamp;
            // Kept raw so the stop's duration is a plain tick subtraction.
            result.Ticks = longTicks;

            object threadId;
            if (result.Payload.TryGetValue("threadId", out threadId))
            {
                result.Payload.Remove("threadId");
            }

            // A missing threadId entry leaves null, which the cast turns into 0.
            result.ThreadId = (int?) threadId ?? 0;

            object sessionId;
            if (result.Payload.TryGetValue("sessionId", out sessionId))
            {
                result.Payload.Remove("sessionId");
            }
            // Overwrites the event ActivityId with the sessionId; the listener builds the pairing
            // key from this value, so it must match the sessionId sent with the stop.
            result.ActivityId = (string) sessionId;

            return result;
        }
        
        /// <summary>
        /// Same layout as the end record's description without the start and duration lines; the
        /// payload pairs go on the last prefixed line.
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
                .Append($"Timestamp = [{Timestamp.ToLocalTime():yyyy-MM-dd HH:mm:ss.fff}]")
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
        public IDictionary<string,object> Payload { get; set; }
        /// <summary>
        /// Raw start ticks read by the stop side; the same instant as Timestamp.
        /// </summary>
        public long Ticks { get; set; } 
    }
}
