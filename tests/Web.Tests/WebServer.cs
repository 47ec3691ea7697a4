/*
 * Runs the server as a child process and prepares its root with a mongod executable and two copies
 * of a web-API connector. Each copy gets an oauth2.json naming a client at an in-process OAuth2
 * Provider, and restbare.json names no client. The constructor blocks until /login/restdemo
 * redirects, so tests start against a server that is serving. Get sends raw GETs without following
 * redirects; a request that gets no response yields status 0. MongodCount scans /proc command
 * lines for this root's mongodb.cfg, which ties it to Linux.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using OAuth2Provider;
using Server.Tests;

namespace Web.Tests
{
    /// <summary>
    /// The container server as a user runs it, outside test mode (ZooKeeper on 127.0.0.1:2181), with mongod's stand-in
    /// as mongodb/mongod-rest.exe and the web-API plug-in installed as Connectors/restdemo and Connectors/restother,
    /// each with an oauth2.json naming its client at the stand-in OAuth2 provider; restbare.json beside the server
    /// names no client.
    /// </summary>
    public sealed class WebServer : ServerProcess
    {
        /// <summary>
        /// Folder five levels above the test output, from which the stubs/ and tests/ build outputs
        /// are resolved.
        /// </summary>
        private static readonly string main = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        /// <summary>
        /// Property initializers run before the base constructor, so Provider and BaseUri are
        /// already set whenever Prepare or Arguments runs during construction.
        /// </summary>
        public WebServer() : base("Tcp", "Binary", "HttpsEnabled=false")
        {
            // Up to 60 tries at 500 ms, about 30 seconds. A refused connection gives status 0 and
            // keeps waiting.
            for (int i = 0; Get("login/restdemo").StatusCode != HttpStatusCode.SeeOther; i++)
            {
                if (i == 60) throw new InvalidOperationException("The server did not serve /login/restdemo.");
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// ZkPath includes Port, so servers started by concurrent runs use distinct ZooKeeper
        /// paths.
        /// </summary>
        protected override string Arguments(string parameters) => $"-Parameter \"{parameters};ServerUri={BaseUri};ZkPath=/web-tests-{Port}\"";

        /// <summary>
        /// Registers demo-id for both connectors and bare-id, which reaches the server only through
        /// the login query.
        /// </summary>
        public Provider Provider { get; } = new Provider(new Dictionary<string, string> { { "demo-id", "demo-secret" }, { "bare-id", "bare-secret" } });
        /// <summary>
        /// The trailing slash lets relative routes be appended directly.
        /// </summary>
        public string BaseUri { get; } = $"http://localhost:{FreePort()}/";

        /// <summary>The mongod processes started for this server.</summary>
        public int MongodCount => Directory.GetDirectories("/proc").Count(p => ReadCommandLine(p).Contains(Path.Combine(Root, "mongodb", "mongodb.cfg")));

        protected override void Prepare()
        {
            // File.Copy does not create folders, so Root/mongodb must already exist.
            File.Copy(Path.Combine(main, "stubs/MongodStandIn/bin/Debug/net48/mongod-rest.exe"), Path.Combine(Root, "mongodb/mongod-rest.exe"));
            foreach (string service in new[] { "restdemo", "restother" })
            {
                string folder = Directory.CreateDirectory(Path.Combine(Root, "Connectors", service)).FullName;
                File.Copy(Path.Combine(main, "tests/RestDemoConnector/bin/Debug/net48/RestDemoConnector.dll"), Path.Combine(folder, "RestDemoConnector.dll"));
                // Both services share client demo-id; only the redirect URI differs between them.
                WriteConfig(Path.Combine(folder, "oauth2.json"), service, "demo-id", "demo-secret");
            }
            WriteConfig(Path.Combine(Root, "restbare.json"), "restbare", null, null);
        }

        public override void Dispose()
        {
            // Stops the server before the provider it exchanges codes with.
            base.Dispose();
            Provider.Dispose();
        }

        /// <summary>Status, Location header and body of a GET that does not follow redirects.</summary>
        public (HttpStatusCode StatusCode, string Location, string Body) Get(string uri)
        {
            // Relative routes are appended to BaseUri, and absolute URIs, such as provider
            // redirects, are used as they are.
            var request = (HttpWebRequest)WebRequest.Create(uri.StartsWith("http") ? uri : BaseUri + uri);
            request.AllowAutoRedirect = false;
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            catch (WebException) { return (0, null, null); }
            using (response)
            {
                // The body is read in full before the response is disposed.
                return (response.StatusCode, response.Headers["Location"], new StreamReader(response.GetResponseStream()).ReadToEnd());
            }
        }

        private void WriteConfig(string path, string service, string clientId, string clientSecret)
        {
            // The anonymous object serializes AuthorizeUri and TokenUri under their own names. A
            // null client is written as JSON null.
            File.WriteAllText(path, JsonConvert.SerializeObject(new
            {
                ServiceName = service, Provider.AuthorizeUri, Provider.TokenUri, RedirectUri = BaseUri + "auth/" + service,
                Scope = "read", ClientId = clientId, ClientSecret = clientSecret
            }));
        }

        private static string ReadCommandLine(string procFolder)
        {
            // Processes that exit mid-scan, or entries that cannot be read, give an empty line
            // that never matches. Arguments in cmdline are separated by NUL bytes, but Contains
            // still finds the path.
            try { return File.ReadAllText(Path.Combine(procFolder, "cmdline")); }
            catch (Exception) { return string.Empty; }
        }
    }
}
