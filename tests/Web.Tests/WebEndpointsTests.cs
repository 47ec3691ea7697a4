using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Fenbeno.Connectors.Container.Server.HttpServer;
using Nancy.Hosting.Self;
using OAuth2Provider;
using Xunit;

namespace Web.Tests
{
    /// <summary>
    /// The OAuth2 web endpoints of the container (Oauth2Module, OAuth2ConnectorManager) against the stand-in OAuth2
    /// provider. The config of the web-API connector "restdemo" names its client; "restbare" leaves the client to the
    /// /login query.
    /// </summary>
    public class WebEndpointsTests : IDisposable
    {
        private readonly Provider provider = new Provider(new Dictionary<string, string> { { "demo-id", "demo-secret" }, { "bare-id", "bare-secret" } });
        private readonly string folder = Path.Combine(Path.GetTempPath(), "web-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string baseUri = $"http://localhost:{FreePort()}/";
        private readonly OAuth2ConnectorManager manager = new OAuth2ConnectorManager();
        private readonly NancyHost host;

        public WebEndpointsTests()
        {
            Directory.CreateDirectory(folder);
            manager.RegisterConnector(WriteConfig("restdemo", "demo-id", "demo-secret"));
            host = new NancyHost(new Bootstrapper(manager), new Uri(baseUri));
            host.Start();
        }

        public void Dispose()
        {
            host.Dispose();
            provider.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void LoginRedirectsToTheProvidersSignInAndAuthShowsTheTokens()
        {
            var login = Get("login/restdemo");
            Assert.Equal(HttpStatusCode.SeeOther, login.StatusCode);
            string signIn = login.Location;
            Assert.StartsWith(provider.AuthorizeUri + "?response_type=code&client_id=demo-id&redirect_uri=" + Uri.EscapeDataString(baseUri + "auth/restdemo"), signIn);

            var callback = Get(signIn);
            Assert.Equal(HttpStatusCode.Found, callback.StatusCode);
            var page = Get(callback.Location);

            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            var issued = Assert.Single(provider.Tokens);
            string html = page.Body;
            Assert.Contains($"<td id=\"accessToken\">{issued.Key}</td>", html);
            Assert.Contains($"<td id=\"refreshToken\">{issued.Value}</td>", html);
            Assert.Contains($"<td id=\"expireAt\">&quot;{DateTime.UtcNow.AddSeconds(Provider.ExpiresIn):yyyy-MM-ddTHH}", html);
        }

        [Fact]
        public void UnknownServiceOrCodeFails()
        {
            Assert.Equal(HttpStatusCode.NotFound, Get("login/restnone").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Get("auth/restnone?code=x").StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, Get("auth/restdemo?code=never-issued").StatusCode);
        }

        [Fact]
        public void RegisterAddsAConfigWhoseClientComesWithTheLogin()
        {
            string config = WriteConfig("restbare", null, null);
            Assert.Equal(HttpStatusCode.NotFound, Get("login/restbare?clientId=bare-id&clientSecret=bare-secret").StatusCode);

            Assert.Equal(HttpStatusCode.OK, Get("register/" + Uri.EscapeDataString(config.Substring(0, config.Length - ".json".Length))).StatusCode);

            Assert.Equal(HttpStatusCode.NotFound, Get("login/restbare").StatusCode);
            var login = Get("login/restbare?clientId=bare-id&clientSecret=bare-secret");
            Assert.Contains("client_id=bare-id", login.Location);
            Assert.Equal(HttpStatusCode.Found, Get(login.Location).StatusCode);

            Assert.True(manager.RemoveConnector("RestBare"));
            Assert.Equal(HttpStatusCode.NotFound, Get("login/restbare").StatusCode);
        }

        private string WriteConfig(string service, string clientId, string clientSecret)
        {
            string path = Path.Combine(folder, service + ".json");
            File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                ServiceName = service, provider.AuthorizeUri, provider.TokenUri, RedirectUri = baseUri + "auth/" + service,
                Scope = "read", ClientId = clientId, ClientSecret = clientSecret
            }));
            return path;
        }

        /// <summary>Status, Location header and body of a GET that does not follow redirects.</summary>
        private (HttpStatusCode StatusCode, string Location, string Body) Get(string uri)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri.StartsWith("http") ? uri : baseUri + uri);
            request.AllowAutoRedirect = false;
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            {
                return (response.StatusCode, response.Headers["Location"], new StreamReader(response.GetResponseStream()).ReadToEnd());
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
