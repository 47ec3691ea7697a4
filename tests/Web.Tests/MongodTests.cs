using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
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
                Assert.Contains($"dbPath: {Path.Combine(server.Root, "mongodb")}/data", config);

                File.Delete(Path.Combine(server.Root, "Connectors/restother/RestDemoConnector.dll"));
                for (int i = 0; i < 40 && server.Get("login/restother").StatusCode != HttpStatusCode.NotFound; i++) Thread.Sleep(250);

                Assert.Equal(HttpStatusCode.NotFound, server.Get("login/restother").StatusCode);
                Assert.Equal(HttpStatusCode.SeeOther, server.Get("login/restdemo").StatusCode);

                server.Stop();

                Assert.Equal(0, server.MongodCount);
                Assert.False(Listening(27077));
            }
        }

        private static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
