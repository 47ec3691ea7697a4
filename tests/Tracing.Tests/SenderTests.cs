using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fenbeno.Connectors.Container.Tracing;
using Microsoft.Win32;
using Xunit;

namespace Tracing.Tests
{
    public class SenderTests
    {
        private static IJsonDoc Doc(string message) =>
            new UnknownActivity { ActivityName = "test", Message = message, Payload = new Dictionary<string, object>() };

        /// <summary>
        /// Stand-in collector: takes one request, answers with the given status and body, returns path and body.
        /// </summary>
        private static async Task<string[]> Collect(HttpListener http, int status, string reply)
        {
            // Each call serves a single request, so every further send needs a new Collect.
            var context = await http.GetContextAsync();
            // The body is read in full before replying, so the whole batch is captured.
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            return new[] { context.Request.Url.AbsolutePath, context.Request.ContentType, body };
        }

        [Fact]
        public async Task HttpsLogSenderPostsJsonLinesToTheEndpointAndMapsTheStatus()
        {
            // Port 0 lets the system pick a free port; the probe is then stopped so that
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            // {0} in the endpoint is replaced by the token, giving the path /logs/tok.
            EtwSettings.RemoteEndpoint = $"http://127.0.0.1:{port}/logs/{{0}}";
            EtwSettings.Token = "tok";
            var sender = new HttpsLogSender();
            var docs = new[] { Doc("a"), Doc("b") };

            var received = Collect(http, 200, "");
            Assert.Equal(Status.Ok, await sender.SendBatch(docs));
            // The body holds one JSON document per line, each ending in Environment.NewLine, sent
            // as text/plain.
            Assert.Equal(new[] { "/logs/tok", "text/plain", docs[0].ToJson() + Environment.NewLine + docs[1].ToJson() + Environment.NewLine },
                await received);

            // Each response is closed once its status is read, so batches after the second still get a connection.
            for (var i = 0; i < 2; i++)
            {
                received = Collect(http, 200, "");
                var sent = sender.SendBatch(docs);
                // WhenAny with a five-second delay turns a hanging send into a failed assertion
                // instead of a stuck test.
                Assert.Same(sent, await Task.WhenAny(sent, Task.Delay(5000)));
                Assert.Equal(Status.Ok, await sent);
                await received;
            }

            // As written, an HTTP error status (even 403) leaves no response and ends as Error.
            received = Collect(http, 403, "{\"successfulLines\":1}");
            Assert.Equal(Status.Error, await sender.SendBatch(docs));
            await received;

            http.Stop();
            // Once the listener has stopped, the failed connection also maps to Error.
            Assert.Equal(Status.Error, await sender.SendBatch(docs));
        }

        [Fact]
        public async Task TcpLogSenderStreamsDocumentsOnlyWhenTheMonitoringAgentIsInstalled()
        {
            const string agentKey = @"SOFTWARE\Fenbeno\Fenbeno_Monitoring";
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            EtwSettings.RemoteHost = "127.0.0.1";
            EtwSettings.RemotePort = ((IPEndPoint)tcp.LocalEndpoint).Port;
            try
            {
                // Without the key the sender answers Forbidden; writing under LocalMachine needs
                // administrator rights.
                Registry.LocalMachine.DeleteSubKeyTree(agentKey, false);
                var sender = new TcpLogSender();
                Assert.Equal(Status.Forbidden, await sender.SendBatch(new[] { Doc("a") }));

                Registry.LocalMachine.CreateSubKey(agentKey).Dispose();
                var docs = new[] { Doc("b"), Doc("c"), Doc("d") };
                // The listener accepts only after Ok has come back; a connection can complete in
                // the listen backlog, so the order does not matter.
                Assert.Equal(Status.Ok, await sender.SendBatch(new[] { docs[0], docs[1] }));
                using (var client = tcp.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    stream.ReadTimeout = 5000;
                    var received = new StringBuilder();
                    var buffer = new byte[4096];
                    // readTo compares character counts with byte counts, which holds because these
                    // documents are plain ASCII.
                    Func<int, string> readTo = length =>
                    {
                        while (received.Length < length)
                        {
                            received.Append(Encoding.Default.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length)));
                        }
                        return received.ToString();
                    };
                    // The two documents arrive back to back, with no separator between them.
                    Assert.Equal(docs[0].ToJson() + docs[1].ToJson(), readTo((docs[0].ToJson() + docs[1].ToJson()).Length));

                    // Connected now: the next batch is written straight away.
                    Assert.Equal(Status.Ok, await sender.SendBatch(new[] { docs[2] }));
                    var all = docs[0].ToJson() + docs[1].ToJson() + docs[2].ToJson();
                    // received keeps accumulating, so the expected text covers all three
                    // documents.
                    Assert.Equal(all, readTo(all.Length));
                }
            }
            finally
            {
                // The key is removed in finally so it does not outlive the test.
                Registry.LocalMachine.DeleteSubKeyTree(agentKey, false);
                tcp.Stop();
            }
        }

        private class SlowDoc : IJsonDoc
        {
            private readonly Func<string> json;
            public SlowDoc(Func<string> json) => this.json = json;
            public string ToJson() => json();
            public string GetDescription(string prefix) => prefix;
        }

        [Fact]
        public async Task TcpLogSenderKeepsItsBacklogWhenTheConnectionDropsWhileDrainingAndReconnects()
        {
            // IPv6 loopback, matching the "::1" host set below.
            var tcp = new TcpListener(IPAddress.IPv6Loopback, 0);
            tcp.Start();
            EtwSettings.RemoteHost = "::1";
            EtwSettings.RemotePort = ((IPEndPoint)tcp.LocalEndpoint).Port;
            // A document's JSON is built as it is written: the first build waits for the drop, the second
            // takes a while, so the drop is seen in the middle of draining.
            var dropped = new ManualResetEventSlim();
            var built = 0;
            // The first JSON build blocks until the drop; the second takes 1.5 s, so it is still
            // running when the drop happens.
            Func<string> json = () =>
            {
                var n = Interlocked.Increment(ref built);
                if (n == 1) dropped.Wait(10000);
                if (n == 2) Thread.Sleep(1500);
                return "{}";
            };
            try
            {
                var sender = new TcpLogSender();
                // Forcing the enabled check to true bypasses the registry lookup.
                sender.SetEnabledCheck(() => true);
                Assert.Equal(Status.Ok, await sender.SendBatch(new IJsonDoc[] { new SlowDoc(json), new SlowDoc(json) }));
                Assert.True(SpinWait.SpinUntil(() => built == 1, 10000)); // connected and draining
                var first = tcp.AcceptTcpClient();
                // Linger on with a zero timeout makes Close reset the connection, so the sender
                // meets a reset rather than a graceful close.
                first.Client.LingerState = new LingerOption(true, 0);
                first.Close();
                Thread.Sleep(100);
                // The first build is released 100 ms after the reset, and the 1.8 s wait covers
                // the second build's 1.5 s.
                dropped.Set();
                Thread.Sleep(1800);
                // the drain stopped at the drop instead of writing and re-queueing the backlog in a loop
                Assert.InRange(built, 2, 4);
                // the reconnect two seconds after the drop sends the backlog
                Assert.True(tcp.Server.Poll(10000000, SelectMode.SelectRead));
                using (var client = tcp.AcceptTcpClient())
                {
                    client.GetStream().ReadTimeout = 10000;
                    var buffer = new byte[4];
                    // Read may return fewer bytes than asked, so the loop runs until all four
                    // bytes of "{}{}" have arrived.
                    for (var read = 0; read < 4; read += client.GetStream().Read(buffer, read, 4 - read)) { }
                    Assert.Equal("{}{}", Encoding.UTF8.GetString(buffer));
                }
            }
            finally
            {
                tcp.Stop();
            }
        }
    }
}
