using System;
using System.Collections.Generic;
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
        private static ILog NewLogger(IAppender appender)
        {
            var repository = LogManager.CreateRepository(Guid.NewGuid().ToString());
            BasicConfigurator.Configure(repository, appender);
            return LogManager.GetLogger(repository.Name, "test");
        }

        [Fact]
        public void LevelsAreDispatchedAndParametersReachTheCallContext()
        {
            var memory = new MemoryAppender();
            var log = NewLogger(memory);

            log.Log(Level.Warn, "warned");
            log.Log(Level.Trace, "dropped");
            log.LogFormat(Level.Debug, "{0} rows", 42);
            var parameters = new Dictionary<string, object> { ["rows"] = 3 };
            log.Info("structured", parameters);
            Assert.Throws<ArgumentOutOfRangeException>(() => log.Log(Level.Notice, "unknown"));

            var events = memory.GetEvents();
            Assert.Equal(new[] { "WARN:warned", "DEBUG:42 rows", "INFO:structured" },
                events.Select(e => $"{e.Level}:{e.RenderedMessage}"));
            Assert.Same(parameters, CallContext.GetData("@logParameters"));
        }

        [Fact]
        public void TimedActivityLogsStartAndEndThroughItsPrefix()
        {
            var memory = new MemoryAppender();
            var log = NewLogger(memory);

            using (new TimedActivity("load", log, Level.Info)) { }
            using (new TimedActivity("slow", log, Level.Debug).ErrorLevel(TimeSpan.Zero)) { Thread.Sleep(5); }

            var events = memory.GetEvents();
            Assert.Equal(4, events.Length);
            Assert.Matches(@"^Activity \[load\] ID \[[0-9a-f-]{36}\] Starting$", events[0].RenderedMessage);
            Assert.StartsWith(events[0].RenderedMessage.Replace("Starting", "Ending Took ["), events[1].RenderedMessage);
            Assert.Equal(Level.Info, events[1].Level);
            Assert.Equal(Level.Debug, events[2].Level);
            Assert.Equal(Level.Error, events[3].Level);
            Assert.EndsWith("Expected [00:00:00]", events[3].RenderedMessage);
        }

        [Fact]
        public void UdpTraceListenerSendsEachLineAsADatagram()
        {
            using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                receiver.Client.ReceiveTimeout = 5000;
                var port = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
                var listener = new UdpTraceListener("127.0.0.1", port);
                listener.WriteLine("container started");
                listener.Close();

                var from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal("container started" + Environment.NewLine, Encoding.UTF8.GetString(receiver.Receive(ref from)));
            }
        }

        [Fact]
        public void LogStashAppenderSendsJsonOnlyWhenTheMonitoringAgentIsInstalled()
        {
            const string agentKey = @"SOFTWARE\Fenbeno\Fenbeno_Monitoring";
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var port = ((IPEndPoint)server.LocalEndpoint).Port;
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(agentKey, false);
                var disabled = NewAppender(port);
                NewLogger(disabled).Error("not sent");
                Assert.False(server.Server.Poll(1000000, SelectMode.SelectRead));

                Registry.LocalMachine.CreateSubKey(agentKey).Dispose();
                var log = NewLogger(NewAppender(port));
                log.Error("failed", new InvalidOperationException("bad state", new TimeoutException("late")));
                Assert.True(server.Server.Poll(10000000, SelectMode.SelectRead));
                using (var client = server.AcceptTcpClient())
                {
                    var first = ReadJson(client.GetStream());
                    Assert.Equal("failed", (string)first["Log_Message"]);
                    Assert.Equal("ERROR", (string)first["Log_Level"]);
                    Assert.Equal("test", (string)first["Log_Component"]);
                    var exception = JObject.Parse((string)first["Log_Exception"]);
                    Assert.Equal("InvalidOperationException", (string)exception["Type"]);
                    Assert.Equal("TimeoutException", (string)JObject.Parse((string)exception["InnerException"])["Type"]);

                    // a message already built as JSON passes unchanged
                    log.Info("{\"Log_Message\":\"prebuilt\"}" + LoggerExtensionMethods.StructuredLogSuffix);
                    Assert.Equal("prebuilt", (string)ReadJson(client.GetStream())["Log_Message"]);
                }
            }
            finally
            {
                server.Stop();
                Registry.LocalMachine.DeleteSubKeyTree(agentKey, false);
            }
        }

        private static LogStashAppender NewAppender(int port)
        {
            var appender = new LogStashAppender { Host = "127.0.0.1", RemotePort = port, Layout = new SimpleLayout() };
            appender.ActivateOptions();
            return appender;
        }

        private static JObject ReadJson(NetworkStream stream)
        {
            stream.ReadTimeout = 10000;
            var text = new StringBuilder();
            var buffer = new byte[4096];
            while (true)
            {
                text.Append(Encoding.Default.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
                try
                {
                    return JObject.Parse(text.ToString());
                }
                catch (Newtonsoft.Json.JsonReaderException)
                {
                }
            }
        }
    }
}
