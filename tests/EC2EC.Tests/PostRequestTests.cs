/*
 * Posts to a local server started for each test with the credentials "admin" and "secret" and a
 * data folder. A good login returns the reply file stored under the request path with ".json"
 * appended. A wrong password surfaces as a WebException carrying a 401 response.
 */
using System;
using System.IO;
using System.Net;
using BiServer;
using Fenbeno.Connectors.EC2EC;
using Xunit;

namespace EC2EC.Tests
{
    public class PostRequestTests : IDisposable
    {
        private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        /// <summary>
        /// xUnit creates a new instance per test, so each test starts its own server and disposes
        /// it.
        /// </summary>
        private readonly Server _server = new Server("admin", "secret", Data);

        public void Dispose() => _server.Dispose();

        private string Url(string path) => string.Format("http://127.0.0.1:{0}/{1}", _server.Port, path);

        [Fact]
        public void PostWithGoodCredentialsReturnsTheServersReply()
        {
            string reply = PostRequest.Unsafe_HttpPostRequest("127.0.0.1", _server.Port.ToString(), "admin", "secret",
                Url("api/elasticubes/localhost/Sales/start"));

            // The server answers with the file at the request path plus ".json" under the data
            // folder.
            Assert.Equal(File.ReadAllText(Path.Combine(Data, "api/elasticubes/localhost/Sales/start.json")), reply);
        }

        [Fact]
        public void WrongPasswordFailsWithTheServersError()
        {
            var ex = Assert.Throws<WebException>(() => PostRequest.Unsafe_HttpPostRequest("127.0.0.1",
                _server.Port.ToString(), "admin", "wrong", Url("api/elasticubes/localhost/Sales/start")));

            Assert.Contains("Invalid username or password", ex.Message);
            // The response on the exception carries the 401 Unauthorized status.
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)ex.Response).StatusCode);
        }
    }
}
