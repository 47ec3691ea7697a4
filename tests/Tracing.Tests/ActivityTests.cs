/*
 * Tests for the tracing pipeline. Log events pass through an EtwEventListener and become activity,
 * unknown-event and counter documents. EventSender queues these documents, hands them in batches
 * to the configured ILogSender, and writes them to Logs/activity.log under AppRoot.
 * RecordingSender stands in for a remote sender: it stores each batch's JSON and answers with a
 * status chosen by batch number. Scenarios run inside InNewDomain and pass back only serializable
 * results, while private fields are read through reflection to check internal state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Fenbeno.Connectors.Container.Tracing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tracing.Tests
{
    /// <summary>
    /// Records every batch as JSON; answer(n) is the status of the n-th batch.
    /// </summary>
    public class RecordingSender : ILogSender
    {
        /// <summary>
        /// Guarded by the lock in SendBatch, because batches can arrive from several threads at
        /// once.
        /// </summary>
        public readonly List<string[]> Batches = new List<string[]>();
        private readonly Func<int, Status> answer;

        public RecordingSender(Func<int, Status> answer)
        {
            this.answer = answer;
        }

        public bool IsAgentEnabled => true;

        public Task<Status> SendBatch(IJsonDoc[] data)
        {
            lock (Batches)
            {
                // A null document is kept as a null entry. The count passed to answer is 1-based,
                // so the first batch sees 1.
                Batches.Add(data.Select(d => d?.ToJson()).ToArray());
                return Task.FromResult(answer(Batches.Count));
            }
        }
    }

    public class ActivityTests
    {
        /// <summary>
        /// EventSender is one per AppDomain, built from EtwSettings on first use, so each scenario gets a fresh
        /// domain (same configuration file: Tracing section of App.config); "root" goes in, "result" comes out.
        /// </summary>
        private static object InNewDomain(CrossAppDomainDelegate scenario, string root = null)
        {
            // The new domain copies the current setup information, so it loads the same
            // configuration file and finds the test assemblies.
            var domain = AppDomain.CreateDomain(Guid.NewGuid().ToString(), null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("root", root);
                // The delegate runs inside the new domain and must not capture locals, since it
                // crosses the domain boundary; that is why data travels through SetData and
                // GetData.
                domain.DoCallBack(scenario);
                return domain.GetData("result");
            }
            finally
            {
                // Unloading in finally throws away the domain's static tracing state, even when a
                // scenario throws.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void TestLogEventsBecomePairedActivitiesUnknownEventsAndCountersInSenderAndFile()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var result = (Tuple<string[], int>)InNewDomain(() =>
            {
                // AppRoot points at a new temporary folder, so activity.log starts empty for this
                // run.
                EtwSettings.AppRoot = (string)AppDomain.CurrentDomain.GetData("root");
                var sender = new RecordingSender(n => Status.Ok);
                EtwSettings.LogSender = sender;
                using (new EtwEventListener())
                {
                    var log = EtwTracer.TestLog;
                    // The values 100 and 300 give the counter checked below: count 2, mean 200,
                    // min 100, max 300, standard deviation 100.
                    log.ThroughputWrite(100);
                    log.ThroughputWrite(300);
                    // The open of s1 starts before the read of s2 and stops after it, so the
                    // activities nest; the 30 ms sleep makes both durations at least 30 ms.
                    log.ConnectorOpenStart("s1", "prov", "t1");
                    log.ConnectorReadStart("s2", "prov", "t2");
                    Thread.Sleep(30);
                    log.ConnectorReadStop("s2", "prov", "t2", "done", 42);
                    log.ConnectorOpenStop("s1", "prov", "t1");
                    // A stop with no start still yields an Ended activity, with Duration 0 and a
                    // default StartTime whose year is 1.
                    log.DataReaderStop("s3", "prov", "t3", "no start");
                    // eventSource is private, so reflection reaches it to raise events that are
                    // not activities.
                    var source = (EtwEventSource)typeof(EtwTracer)
                        .GetField("eventSource", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(log);
                    source.EndOfWork();
                    source.Warn("logger", "careful");
                    // The s4 start is expected nowhere in the output, and the spin waits up to
                    // five seconds for more than seven batches.
                    EtwTracer.Log.ConnectorOpenStart("s4", "prov", "t4");
                    // Log is an EtwTracer too: its own source and counter publish beside TestLog's.
                    SpinWait.SpinUntil(() => sender.Batches.Count > 7, 5000);
                }
                // startRecords is static, so it has to be read inside the scenario's own domain,
                // after the listener has been disposed.
                var starts = (ICollection)typeof(EtwEventListener)
                    .GetField("startRecords", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                AppDomain.CurrentDomain.SetData("result", Tuple.Create(sender.Batches.SelectMany(b => b).ToArray(), starts.Count));
            }, root);
            var docs = result.Item1.Select(JObject.Parse).ToList();
            // a start is kept only until its stop pairs with it
            Assert.Equal(0, result.Item2);

            // Activity documents are the ones carrying ActivityState, listed in the order they
            // were emitted.
            var activities = docs.Where(d => d["ActivityState"] != null).ToList();
            Assert.Equal(new[] { "ConnectorOpen Started s1", "ConnectorRead Started s2", "ConnectorRead Ended s2",
                    "ConnectorOpen Ended s1", "DataReader Ended s3" },
                activities.Select(d => $"{d["ActivityName"]} {d["ActivityState"]} {d["ActivityId"]}"));
            Assert.All(activities, d => Assert.True((int)d["ThreadId"] > 0));
            Assert.Equal("{\"provider\":\"prov\",\"table\":\"t1\"}", activities[0]["Payload"].ToString(Newtonsoft.Json.Formatting.None));
            foreach (var (start, stop) in new[] { (activities[1], activities[2]), (activities[0], activities[3]) })
            {
                // A stop carries its start's timestamp as StartTime, and its Duration equals the
                // gap in milliseconds, compared to three decimal places.
                Assert.Equal((DateTime)start["@timestamp"], (DateTime)stop["StartTime"]);
                var lasted = ((DateTime)stop["@timestamp"] - (DateTime)start["@timestamp"]).TotalMilliseconds;
                Assert.Equal(lasted, (double)stop["Duration"], 3);
                Assert.True(lasted >= 30);
            }
            Assert.Equal("done 42", $"{activities[2]["Payload"]["message"]} {activities[2]["Payload"]["size"]}");
            Assert.Equal(0, (double)activities[4]["Duration"]);
            Assert.Equal(1, ((DateTime)activities[4]["StartTime"]).Year);

            // The warning is the only document with a Message; its ActivityName holds the event
            // source name.
            var unknown = Assert.Single(docs, d => d["Message"] != null);
            Assert.Equal("Fenbeno-DotNetContainer-Logs Warning logger careful",
                $"{unknown["ActivityName"]} {unknown["Level"]} {unknown["Payload"]["logger"]} {unknown["Payload"]["message"]}");

            // Exactly one counter document has a positive Count; any others carry zero, as the
            // file check below shows.
            var counter = Assert.Single(docs, d => (int?)d["Count"] > 0);
            Assert.Equal("ThroughputCounter 2 200 100 300 100 1", string.Join(" ", new[] { "Name", "Count", "Mean", "Min",
                "Max", "StandardDerivation", "IntervalSec" }.Select(k => counter[k].ToString())));
            Assert.DoesNotContain(docs, d => d.ToString().Contains("s4"));

            // The file is opened with ReadWrite sharing, so a writer that still holds it does not
            // block the read.
            using (var file = new FileStream(Path.Combine(root, "Logs", "activity.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var text = new StreamReader(file).ReadToEnd();
                Assert.Contains("ConnectorRead Ended", text);
                // Payload fields are written to the file as "key= [value];".
                Assert.Contains("message= [done]; size= [42];", text);
                // Every document is in the file as soon as it is queued, the last two counters too.
                Assert.Contains("Count= [2]", text);
                Assert.Contains("Count= [0]", text);
            }
        }

        [Fact]
        public void EventSenderRequeuesFailedBatchesAndGivesUpAfterElevenFailuresInARow()
        {
            var batches = (string[][])InNewDomain(() =>
            {
                // File output is switched off here, so only the sender path is exercised.
                EtwSettings.IsTracingToFileEnabled = false;
                // Only batch 2 succeeds. Trace: [d1] fails and is requeued, [d1,d2] succeeds, and
                // [d3], [d3,d4] up to [d3..d13] are eleven failures, after which d14 and d15 bring
                // no batch.
                var sender = new RecordingSender(n => n == 2 ? Status.Ok : Status.Error);
                EtwSettings.LogSender = sender;
                for (var i = 1; i <= 15; i++)
                {
                    EventSender.Enqueue(new UnknownActivity { Message = "d" + i, Payload = new Dictionary<string, object>() });
                }
                AppDomain.CurrentDomain.SetData("result", sender.Batches.ToArray());
            });

            var sent = batches.Select(b => string.Join(",", b.Select(j => JObject.Parse(j)["Message"]))).ToList();
            Assert.Equal(new[] { "d1", "d1,d2" }, sent.Take(2));
            // Batches 3 to 13 each hold d3 up to dn; for n = 5 that is "d3,d4,d5".
            Assert.Equal(Enumerable.Range(3, 11).Select(n => string.Join(",", Enumerable.Range(3, n - 2).Select(i => "d" + i))),
                sent.Skip(2));
        }

        [Fact]
        public void EventSenderSendsAndWritesEachDocumentOnceWhenThreadsEnqueueTogether()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var batches = (string[][])InNewDomain(() =>
            {
                EtwSettings.AppRoot = (string)AppDomain.CurrentDomain.GetData("root");
                var sender = new RecordingSender(n => Status.Ok);
                EtwSettings.LogSender = sender;
                // SendBufferMaxCount is 0, so every enqueue flushes and the flushes overlap.
                Parallel.For(0, 2000, i =>
                    EventSender.Enqueue(new UnknownActivity { ActivityName = "d" + i, Payload = new Dictionary<string, object>() }));
                AppDomain.CurrentDomain.SetData("result", sender.Batches.ToArray());
            }, root);

            // Names are sorted as strings, because the order of batches across threads is
            // arbitrary.
            var names = Enumerable.Range(0, 2000).Select(i => "d" + i).OrderBy(n => n).ToList();
            // A null entry parses as {} and gives a null name, so it shows up as a mismatch rather
            // than a parse error.
            Assert.Equal(names, batches.SelectMany(b => b).Select(j => (string)JObject.Parse(j ?? "{}")["ActivityName"]).OrderBy(n => n));
            using (var file = new FileStream(Path.Combine(root, "Logs", "activity.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var lines = new StreamReader(file).ReadToEnd().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
                // Each name is written on its own line starting with "d", so matching the sorted
                // list proves every document was written exactly once.
                Assert.Equal(names, lines.Where(l => l.StartsWith("d")).OrderBy(n => n));
                // Each document writes one empty ActivityId line, so 2000 of them means no
                // document was written twice.
                Assert.Equal(2000, lines.Count(l => l == "ActivityId= []"));
            }
        }

        [Fact]
        public void LogSenderFactoryPicksTheSenderOfTheSetting()
        {
            // This test runs in the test's own domain, so the settings it changes stay set for
            // whatever runs there afterwards.
            var custom = new RecordingSender(n => Status.Ok);
            EtwSettings.LogSender = custom;
            EtwSettings.RemoteSenderType = OutboundSenderType.Custom;
            Assert.Same(custom, LogSenderFactory.CreateLogSender());
            EtwSettings.RemoteSenderType = OutboundSenderType.Nowhere;
            Assert.IsType<NullLogSender>(LogSenderFactory.CreateLogSender());
            EtwSettings.RemoteSenderType = OutboundSenderType.Https;
            Assert.IsType<HttpsLogSender>(LogSenderFactory.CreateLogSender());
            foreach (var type in new[] { OutboundSenderType.Tcp, OutboundSenderType.Udp })
            {
                EtwSettings.RemoteSenderType = type;
                // The factory does not build these two types: both throw
                // ArgumentOutOfRangeException.
                Assert.Throws<ArgumentOutOfRangeException>(() => LogSenderFactory.CreateLogSender());
            }
            EtwSettings.RemoteSenderType = OutboundSenderType.Custom;
            EtwSettings.LogSender = null;
            // Custom with no LogSender set is rejected with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => LogSenderFactory.CreateLogSender());
        }
    }
}
