/*
 * Wraps any EventSource event as a generic JSON document holding the source name, activity id,
 * version, level, the formatted message and every payload value keyed by its payload name.
 * Timestamp records the conversion time in UTC, and GetDescription shows it in local time for the
 * activity log file.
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
    public class UnknownActivity : IJsonDocWithPayLoad
    {
        [JsonProperty]
        public string ActivityName { get; set; }

        [JsonProperty(PropertyName = "@timestamp")]
        public DateTime Timestamp { get; set; }
        [JsonProperty]
        public string ActivityId { get; set; }
        [JsonProperty]
        public byte Version { get; set; }
        [JsonProperty]
        public string Level { get; set; }
        [JsonProperty]
        public string Message { get; set; }
        [JsonProperty]
        public IDictionary<string, object> Payload { get; set; }

        public static UnknownActivity FromEventData(EventWrittenEventArgs eventData)
        {
            var message = string.Empty;
            if (eventData.Message != null)
            {
                // The event message is a composite format string filled from the payload, so "Read
                // {0} rows" with payload [42] becomes "Read 42 rows"; a placeholder beyond the
                // payload count throws FormatException.
                message = eventData.Payload == null ? eventData.Message : string.Format(eventData.Message, eventData.Payload?.ToArray());
            }

            var unknownActivity = new UnknownActivity
            {
                ActivityName = eventData.EventSource.Name,
                ActivityId = eventData.ActivityId.ToString(),
                Timestamp = DateTime.UtcNow,
                Version = eventData.Version,
                Level = eventData.Level.ToString(),
                Message = message,
                Payload = new Dictionary<string, object>()
            };
            // Payload is always a dictionary, empty when the event has none, so GetDescription can
            // enumerate it.
            if (eventData.Payload == null)
            {
                return unknownActivity;
            }
            for (int i = 0; i < eventData.PayloadNames.Count; i++)
            {
                // Names and values are matched by index; a repeated name keeps the later value
                // instead of throwing.
                unknownActivity.Payload[eventData.PayloadNames[i]] = eventData.Payload[i];
            }

            return unknownActivity;
        }

        public string GetDescription(string prefix)
        {
            // The layout is the name line, the ActivityId line, a blank prefixed line, the
            // timestamp line, then every payload pair on one line separated by semicolons.
            var builder = new StringBuilder(prefix).Append(ActivityName).Append(Environment.NewLine)
                .Append(prefix).Append($"ActivityId= [{ActivityId}]").Append(Environment.NewLine)
                .Append(prefix).Append(Environment.NewLine).Append(prefix);
            builder.Append($"Timestamp = [{Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff")}]").Append(Environment.NewLine).Append(prefix);
            foreach (var pair in Payload)
            {
                builder.Append($"{pair.Key}= [{pair.Value}]; ");
            }

            return builder.ToString();
        }

        public string ToJson()
        {
            return Utility.ToJsonSerialize(this);
        }
    }
}
