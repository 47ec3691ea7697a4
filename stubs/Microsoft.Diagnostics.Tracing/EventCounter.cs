// Stands in for Microsoft.Diagnostics.Tracing.EventSource (the EventSource package): EventCounter, whose statistics
// are published as an "EventCounters" event of its source every interval the enabling listener asked for.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.Diagnostics.Tracing
{
    public class EventCounter
    {
        private readonly string name;
        private readonly EventSource eventSource;
        private readonly object sync = new object();
        private Timer timer;
        private float intervalSec;
        private int count;
        private float sum, sumOfSquares, min, max;

        public EventCounter(string name, EventSource eventSource)
        {
            this.name = name;
            this.eventSource = eventSource;
            eventSource.AddCounter(this);
        }

        public void WriteMetric(float value)
        {
            lock (sync)
            {
                min = count == 0 ? value : Math.Min(min, value);
                max = count == 0 ? value : Math.Max(max, value);
                count++;
                sum += value;
                sumOfSquares += value * value;
            }
        }

        /// <summary>
        /// Publishes every intervalSec seconds from now on; zero or less stops publishing.
        /// </summary>
        internal void Start(float seconds)
        {
            lock (sync)
            {
                timer?.Dispose();
                timer = null;
                intervalSec = seconds;
                if (seconds > 0)
                {
                    var period = TimeSpan.FromSeconds(seconds);
                    timer = new Timer(_ => Publish(), null, period, period);
                }
            }
        }

        /// <summary>
        /// The statistics of the values written since the last publication, then reset.
        /// </summary>
        private void Publish()
        {
            IDictionary<string, object> payload;
            lock (sync)
            {
                var mean = count == 0 ? 0 : sum / count;
                var variance = count == 0 ? 0 : Math.Max(0, sumOfSquares / count - mean * mean);
                payload = new Dictionary<string, object>
                {
                    { "Name", name },
                    { "Mean", mean },
                    { "StandardDeviation", (float)Math.Sqrt(variance) },
                    { "Count", count },
                    { "Min", min },
                    { "Max", max },
                    { "IntervalSec", intervalSec }
                };
                count = 0;
                sum = sumOfSquares = min = max = 0;
            }
            eventSource.WriteCounters(payload);
        }
    }
}
