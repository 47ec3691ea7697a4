/*
 * Tests the logging helpers in Fenbeno.Connectors.Base.Logging against in-process log4net
 * repositories and local sockets. The covered pieces are level dispatch and structured parameters,
 * timed activities, a UDP trace listener and a LogStash appender. The appender only sends when a
 * registry key under HKLM exists. The tests create and delete that key and run a TCP listener on a
 * free port to receive the JSON lines it writes. The backlog test times a connection drop against
 * the building of slow messages to check that queued events survive a drop and a failed reconnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Text;
using System.Threading;
using Fenbeno.Connectors.Base.Logging;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Base.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// The tests create this key under HKEY_LOCAL_MACHINE and delete it, so they need write
        /// access there.
        /// </summary>
        private const string agentKey = @"SOFTWARE\Fenbeno\Fenbeno_Monitoring";

        /// <summary>
        /// Each call creates a repository with a new GUID name, so appenders from different tests
        /// never share a hierarchy. The logger name "test" is what later shows up as Log_Component.
        /// </summary>
        private static ILog NewLogger(IAppender appender)
        {
            // Each call adds another repository, and they are not removed during the run.
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            BasicConfigurator.Configure(repository, appender);
            return LogManager.GetLogger(repository.Name, "test");
        }

        [Fact]
        public void LevelsAreDispatchedAndParametersReachTheCallContext()
        {
            var memory = new MemoryAppender();
            var log = NewLogger(memory);

            // Log picks the ILog method by level. Trace produces no event because the new
            // repository's root level is Debug, which is above Trace.
            log.Log(Level.Warn, "warned");
            log.Log(Level.Trace, "dropped");
            log.LogFormat(Level.Debug, "{0} rows", 42);
            var parameters = new Dictionary<string, object> { ["rows"] = 3 };
            log.Info("structured", parameters);
            // Notice has no mapping and throws ArgumentOutOfRangeException, and it logs nothing.
            Assert.Throws<ArgumentOutOfRangeException>(() => log.Log(Level.Notice, "unknown"));

            var events = memory.GetEvents();
            Assert.Equal(new[] { "WARN:warned", "DEBUG:42 rows", "INFO:structured" },
                events.Select(e => $"{e.Level}:{e.RenderedMessage}"));
            // The parameters dictionary itself, not a copy, is left in the logical call context
            // under "@logParameters".
            Assert.Same(parameters, CallContext.GetData("@logParameters"));
        }

        [Fact]
        public void TimedActivityLogsStartAndEndThroughItsPrefix()
        {
            var memory = new MemoryAppender();
            var log = NewLogger(memory);

            // The activity logs "Starting" when it is constructed and "Ending" when it is
            // disposed, both at the level it was given.
            using (new TimedActivity("load", log, Level.Info)) { }
            // ErrorLevel(TimeSpan.Zero) sets the allowed time to zero. After a 5 ms sleep the end
            // event is raised at Error instead of Debug.
            using (new TimedActivity("slow", log, Level.Debug).ErrorLevel(TimeSpan.Zero)) { Thread.Sleep(5); }

            var events = memory.GetEvents();
            // Two events per activity: start and end of "load", then start and end of "slow".
            Assert.Equal(4, events.Length);
            // The ID is a 36-character GUID in its hyphenated form.
            Assert.Matches(@"^Activity \[load\] ID \[[0-9a-f-]{36}\] Starting$", events[0].RenderedMessage);
            // The end message repeats the start text up to "Starting" and then adds the elapsed
            // time.
            Assert.StartsWith(events[0].RenderedMessage.Replace("Starting", "Ending Took ["), events[1].RenderedMessage);
            Assert.Equal(Level.Info, events[1].Level);
            Assert.Equal(Level.Debug, events[2].Level);
            Assert.Equal(Level.Error, events[3].Level);
            // TimeSpan.Zero is formatted as 00:00:00.
            Assert.EndsWith("Expected [00:00:00]", events[3].RenderedMessage);
        }

        [Theory]
        [InlineData("127.0.0.1")]
        [InlineData("::1")]
        public void UdpTraceListenerSendsEachLineAsADatagram(string host)
        {
            // Port 0 lets the OS pick a free port. Binding to the test's own address runs the
            // listener once over IPv4 and once over IPv6.
            using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Parse(host), 0)))
            {
                // The 5 second timeout makes Receive throw instead of blocking forever if nothing
                // arrives.
                receiver.Client.ReceiveTimeout = 5000;
                var port = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
                var listener = new UdpTraceListener(host, port);
                listener.WriteLine("container started");
                listener.Close();

                var from = new IPEndPoint(IPAddress.Any, 0);
                // The datagram holds the UTF-8 line with Environment.NewLine appended.
                Assert.Equal("container started" + Environment.NewLine, Encoding.UTF8.GetString(receiver.Receive(ref from)));
            }
        }

        [Fact]
        public void LogStashAppenderSendsJsonOnlyWhenTheMonitoringAgentIsInstalled()
        {
            // Port 0 picks a free port, and the actual number is read back for the appender.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var port = ((IPEndPoint)server.LocalEndpoint).Port;
            try
            {
                // The false argument makes the delete quiet when the key is absent, so this works
                // from a clean machine.
                Registry.LocalMachine.DeleteSubKeyTree(agentKey, false);
                var disabled = NewAppender(port);
                NewLogger(disabled).Error("not sent");
                // Poll waits 1,000,000 microseconds, one second. No pending connection means the
                // appender did not try to connect while the key was missing.
                Assert.False(server.Server.Poll(1000000, SelectMode.SelectRead));

                // Only the key's existence matters, so the handle is disposed at once.
                Registry.LocalMachine.CreateSubKey(agentKey).Dispose();
                var log = NewLogger(NewAppender(port));
                log.Error("failed", new InvalidOperationException("bad state", new TimeoutException("late")));
                // Waits up to 10 seconds for the appender to connect.
                Assert.True(server.Server.Poll(10000000, SelectMode.SelectRead));
                using (var client = server.AcceptTcpClient())
                {
                    // one line of JSON for each event
                    var lines = Lines(client);
                    // Each event arrives as one JSON object on its own line, with the fields named
                    // Log_*.
                    var first = JObject.Parse(lines.ReadLine());
                    Assert.Equal("failed", (string)first["Log_Message"]);
                    Assert.Equal("ERROR", (string)first["Log_Level"]);
                    Assert.Equal("test", (string)first["Log_Component"]);
                    // Log_Exception is itself a JSON string, and InnerException inside it is
                    // another JSON string, so each level is parsed separately.
                    var exception = JObject.Parse((string)first["Log_Exception"]);
                    Assert.Equal("InvalidOperationException", (string)exception["Type"]);
                    Assert.Equal("TimeoutException", (string)JObject.Parse((string)exception["InnerException"])["Type"]);

                    // a message already built as JSON passes unchanged
                    log.Info("{\"Log_Message\":\"prebuilt\"}" + LoggerExtensionMethods.StructuredLogSuffix);
                    // The suffix marks the text as already structured, so its Log_Message reaches
                    // the wire as given.
                    Assert.Equal("prebuilt", (string)JObject.Parse(lines.ReadLine())["Log_Message"]);
                }
            }
            finally
            {
                server.Stop();
                Registry.LocalMachine.DeleteSubKeyTree(agentKey, false);
            }
        }

        [Fact]
        public void LogStashAppenderKeepsItsBacklogWhenTheConnectionDropsWhileDrainingAndReconnects()
        {
            // The first listener only obtains a free IPv6 port and is stopped. The second listener
            // on that port is not started yet, so the first connect attempt fails.
            var server = new TcpListener(IPAddress.IPv6Loopback, 0);
            server.Start();
            var port = ((IPEndPoint)server.LocalEndpoint).Port;
            server.Stop();
            server = new TcpListener(IPAddress.IPv6Loopback, port);
            // A message's text is built as it is written: the first build waits for the drop, the second
            // takes a while, so the drop is seen in the middle of draining.
            var dropped = new ManualResetEventSlim();
            // Counts how many times a message's text has been built. The test reads it to see how
            // far draining got.
            var built = 0;
            // The first build blocks for up to 10 seconds until the drop is signalled. The second
            // build takes 1.5 seconds, so the drop is seen partway through draining.
            Func<string> backlog = () =>
            {
                var n = Interlocked.Increment(ref built);
                if (n == 1) dropped.Wait(10000);
                if (n == 2) Thread.Sleep(1500);
                return "backlog";
            };
            try
            {
                Registry.LocalMachine.CreateSubKey(agentKey).Dispose();
                var appender = NewAppender(port, "::1");
                // MaxRetry is 1, so the appender tolerates only one failed connect in a row.
                appender.MaxRetry = 1;
                var log = NewLogger(appender);
                log.Info(new Message(backlog)); // no server yet: a failed connect
                // Gives the failed connect time to happen before the listener starts.
                Thread.Sleep(1000);
                server.Start();
                log.Info(new Message(backlog)); // connects and drains both
                // A built count of 1 shows the appender has connected and is building the first
                // queued message.
                Assert.True(SpinWait.SpinUntil(() => built == 1, 10000)); // connected and draining
                var first = server.AcceptTcpClient();
                // Lingering with a zero timeout makes Close reset the connection instead of
                // closing it gracefully, so the appender sees a hard drop.
                first.Client.LingerState = new LingerOption(true, 0);
                first.Close();
                server.Stop(); // the reconnect two seconds after the drop fails too
                Thread.Sleep(100);
                // Releases the first build only after the connection is gone and the listener is
                // stopped.
                dropped.Set();
                // 1.8 seconds is longer than the 1.5 second second build, so draining has had time
                // to stop.
                Thread.Sleep(1800);
                // the drain stopped at the drop instead of writing and re-queueing the backlog in a loop
                Assert.InRange(built, 2, 4);
                // Waits past the reconnect that fails with the listener stopped, then starts the
                // listener again.
                Thread.Sleep(2000);
                server.Start();
                // the successful connect between the two failures reset the count, so MaxRetry 1 allows this one
                log.Info("after");
                // Waits up to 10 seconds for the new connection.
                Assert.True(server.Server.Poll(10000000, SelectMode.SelectRead));
                using (var client = server.AcceptTcpClient())
                {
                    var lines = Lines(client);
                    // Both queued messages arrive before "after" and in their original order, so
                    // nothing was lost or duplicated.
                    Assert.Equal(new[] { "backlog", "backlog", "after" },
                        new[] { 1, 2, 3 }.Select(_ => (string)JObject.Parse(lines.ReadLine())["Log_Message"]));
                }
            }
            finally
            {
                server.Stop();
                Registry.LocalMachine.DeleteSubKeyTree(agentKey, false);
            }
        }

        /// <summary>
        /// Log message object whose text is produced by the function each time ToString is called,
        /// which lets the test count and delay each build.
        /// </summary>
        private class Message
        {
            private readonly Func<string> text;
            public Message(Func<string> text) => this.text = text;
            public override string ToString() => text();
        }

        /// <summary>
        /// log4net appenders apply their properties in ActivateOptions, so it is called before the
        /// appender is used.
        /// </summary>
        private static LogStashAppender NewAppender(int port, string host = "127.0.0.1")
        {
            var appender = new LogStashAppender { Host = host, RemotePort = port, Layout = new SimpleLayout() };
            appender.ActivateOptions();
            return appender;
        }

        private static StreamReader Lines(TcpClient client)
        {
            // The 10 second read timeout makes a missing line fail the test instead of hanging it.
            client.GetStream().ReadTimeout = 10000;
            // Encoding.Default is the system's default code page on .NET Framework.
            return new StreamReader(client.GetStream(), Encoding.Default);
        }
    }
}
