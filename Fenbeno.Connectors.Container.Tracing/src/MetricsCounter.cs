/*
 * Turns a counter event into a JSON document. The event's first payload item is a sequence of
 * name/value pairs, and each pair whose key matches a public property name is copied onto that
 * property by reflection. Timestamp records when the conversion ran, in UTC, and Name starts as
 * the event source name. ToJson serializes with Json.NET, and GetDescription renders one prefixed
 * line per field for the activity log file.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Microsoft.Diagnostics.Tracing;
using Newtonsoft.Json;

namespace Fenbeno.Connectors.Container.Tracing
{
    [JsonObject]
    public class MetricsCounter : IJsonDoc
    {
        [JsonProperty(PropertyName = "@timestamp")]
        public DateTime Timestamp { get; set; }
        [JsonProperty]
        public string Name { get; set; }
        [JsonProperty]
        public float Mean { get; set; }
        [JsonProperty]
        public float StandardDerivation { get; set; }
        /// <summary>
        /// The counter publishes this statistic as StandardDeviation.
        /// </summary>
        public float StandardDeviation { set => StandardDerivation = value; }
        [JsonProperty]
        public int Count { get; set; }
        [JsonProperty]
        public float Min { get; set; }
        [JsonProperty]
        public float Max { get; set; }
        [JsonProperty]
        public float IntervalSec { get; set; }

        public static MetricsCounter FromEventData(EventWrittenEventArgs eventData)
        {
            // Assumes the event has at least one payload item and that it is a pair sequence;
            // otherwise the index or the cast throws.
            var pairs = (IEnumerable<KeyValuePair<string, object>>) eventData.Payload[0];
            var metricsCounter = new MetricsCounter
            {
                Timestamp = DateTime.UtcNow,
                Name = eventData.EventSource.Name
            };
            foreach (var pair in pairs)
            {
                // The lookup uses the exact, case-sensitive name. Unknown keys are skipped, a key
                // such as Name overwrites the value set above, and SetValue needs the value to be
                // in the property's type already.
                var propertyInfo = typeof(MetricsCounter).GetProperty(pair.Key);
                propertyInfo?.SetValue(metricsCounter, pair.Value);
            }

            return metricsCounter;
        }

        public string GetDescription(string prefix)
        {
            var stringBuilder = new StringBuilder(prefix);
            stringBuilder.Append($"Name= [{Name}]").Append(Environment.NewLine);
            // Timestamp is shown as stored, in UTC, with milliseconds.
            stringBuilder.Append(prefix).Append($"Timestamp= [{Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff")}]").Append(Environment.NewLine);
            stringBuilder.Append(prefix).Append($"Mean= [{Mean}]").Append(Environment.NewLine);
            stringBuilder.Append(prefix).Append($"StandardDerivation= [{StandardDerivation}]").Append(Environment.NewLine);
            stringBuilder.Append(prefix).Append($"Count= [{Count}]").Append(Environment.NewLine);
            stringBuilder.Append(prefix).Append($"Min= [{Min}]").Append(Environment.NewLine);
            stringBuilder.Append(prefix).Append($"Max= [{Max}]").Append(Environment.NewLine);
            stringBuilder.Append(prefix).Append($"IntervalSec= [{IntervalSec}]");
            return stringBuilder.ToString();
        }

        public string ToJson()
        {
            return Utility.ToJsonSerialize(this);
        }
    }
}
