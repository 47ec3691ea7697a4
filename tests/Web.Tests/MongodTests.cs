/*
 * Starts a full server process and checks its mongod child: exactly one runs for the server, its
 * config puts dbPath under the server root, and it is gone and port 27077 is closed once the
 * server stops. Deleting one connector's DLL must remove only that connector's login route. A
 * second test uses a server that has the connector but no mongod executable, and checks that the
 * failed start is logged and shutdown logs no dispose failure. Listening decides whether a port is
 * open by trying to connect.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Server.Tests;
using Xunit;

namespace Web.Tests
{
    public class MongodTests
    {
        [Fact]
        public void Mongod_StartsOnceForTheWebApiConnectors_StopsWithTheServer_RemovingAConnectorRemovesItsClient()
        {
            using (var server = new WebServer())
            {
                Assert.Equal(1, server.MongodCount);
                Assert.True(Listening(27077));
                string config = File.ReadAllText(Path.Combine(server.Root, "mongodb/mongodb.cfg"));
                // Path.Combine gives the root's mongodb folder, and "/data" is then appended with
                // a forward slash, so the match expects '/' separators.
                Assert.Contains($"dbPath: {Path.Combine(server.Root, "mongodb")}/data", config);

                File.Delete(Path.Combine(server.Root, "Connectors/restother/RestDemoConnector.dll"));
                // Polls up to 40 times at 250 ms, about 10 seconds, until the server notices the
                // deleted DLL. A failed request returns status 0 and keeps the loop going.
                for (int i = 0; i < 40 && server.Get("login/restother").StatusCode != HttpStatusCode.NotFound; i++) Thread.Sleep(250);

                Assert.Equal(HttpStatusCode.NotFound, server.Get("login/restother").StatusCode);
                // restdemo has its own copy of the DLL, so its login still redirects.
                Assert.Equal(HttpStatusCode.SeeOther, server.Get("login/restdemo").StatusCode);

                // Stopped inside the using block so the process count and the port can be checked
                // before Dispose runs.
                server.Stop();

                Assert.Equal(0, server.MongodCount);
                Assert.False(Listening(27077));
            }
        }

        [Fact]
        public void Mongod_Missing_IsLogged_TheServerStillStopsCleanly()
        {
            using (var server = new WithoutMongod())
            {
                server.Stop();
                Assert.Contains("Mongodb could not start", server.Log);
                Assert.DoesNotContain("SafeDispose of MongodbWrapper failed", server.Log);
            }
        }

        /// <summary>The web-API plug-in installed as Connectors/restdemo, and no mongodb/mongod-rest.exe.</summary>
        private sealed class WithoutMongod : ServerProcess
        {
            /// <summary>
            /// Same transport and parameters as WebServer, but no ServerUri, and Prepare copies no
            /// mongod executable.
            /// </summary>
            public WithoutMongod() : base("Tcp", "Binary", "HttpsEnabled=false")
            {
            }

            protected override string Arguments(string parameters) => $"-Parameter \"{parameters};ZkPath=/web-tests-{Port}\"";

            protected override void Prepare()
            {
                string folder = Directory.CreateDirectory(Path.Combine(Root, "Connectors/restdemo")).FullName;
                // The source path is four levels above the test output folder, so it depends on
                // the build output layout.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../RestDemoConnector/bin/Debug/net48/RestDemoConnector.dll"), Path.Combine(folder, "RestDemoConnector.dll"));
            }
        }

        private static bool Listening(int port)
        {
            try
            {
                // A refused connection throws SocketException and counts as not listening. Any
                // other exception propagates.
                using (new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
