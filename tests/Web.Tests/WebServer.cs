using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using OAuth2Provider;

namespace Web.Tests
{
    /// <summary>
    /// The container server as a user runs it, outside test mode (ZooKeeper on 127.0.0.1:2181): its build output copied
    /// to a folder of its own, mongod's stand-in as mongodb/mongod-rest.exe, the web-API plug-in installed as
    /// Connectors/restdemo and Connectors/restother, each with an oauth2.json naming its client at the stand-in OAuth2
    /// provider; restbare.json beside the server names no client. Stopped with SIGTERM.
    /// </summary>
    public sealed class WebServer : IDisposable
    {
        private static readonly string main = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
        private readonly Process process;

        public WebServer()
        {
            Root = Path.Combine(Path.GetTempPath(), "web-tests-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(main, "002_FenbenoConnectorsContainerServer/bin/Debug/net48"), Root);
            File.Copy(Path.Combine(main, "stubs/MongodStandIn/bin/Debug/net48/mongod-rest.exe"), Path.Combine(Root, "mongodb/mongod-rest.exe"));
            int port = FreePort();
            BaseUri = $"http://localhost:{port}/";
            foreach (string service in new[] { "restdemo", "restother" })
            {
                string folder = Directory.CreateDirectory(Path.Combine(Root, "Connectors", service)).FullName;
                File.Copy(Path.Combine(main, "tests/RestDemoConnector/bin/Debug/net48/RestDemoConnector.dll"), Path.Combine(folder, "RestDemoConnector.dll"));
                WriteConfig(Path.Combine(folder, "oauth2.json"), service, "demo-id", "demo-secret");
            }
            WriteConfig(Path.Combine(Root, "restbare.json"), "restbare", null, null);

            string parameters = $"ServerUri={BaseUri};HttpsEnabled=false;Port={FreePort()};PipeName=web-tests-{port};ManagementPipeName=web-tests-{port}-m;ZkPath=/web-tests-{port}";
            process = Process.Start(new ProcessStartInfo("mono", $"Fenbeno.Connectors.Container.Server.exe -zkOff:false -Parameter \"{parameters}\"")
            {
                WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (int i = 0; Get("login/restdemo").StatusCode != HttpStatusCode.SeeOther; i++)
            {
                if (i == 60 || process.HasExited) throw new InvalidOperationException("The server did not serve /login/restdemo.");
                Thread.Sleep(500);
            }
        }

        public Provider Provider { get; } = new Provider(new Dictionary<string, string> { { "demo-id", "demo-secret" }, { "bare-id", "bare-secret" } });
        public string Root { get; }
        public string BaseUri { get; }

        /// <summary>The mongod processes started for this server.</summary>
        public int MongodCount => Directory.GetDirectories("/proc").Count(p => ReadCommandLine(p).Contains(Path.Combine(Root, "mongodb", "mongodb.cfg")));

        public void Stop()
        {
            Process.Start("kill", $"-TERM {process.Id}")?.WaitForExit();
            if (!process.WaitForExit(30000))
            {
                process.Kill();
            }
        }

        public void Dispose()
        {
            if (!process.HasExited) Stop();
            Provider.Dispose();
            Directory.Delete(Root, true);
        }

        /// <summary>Status, Location header and body of a GET that does not follow redirects.</summary>
        public (HttpStatusCode StatusCode, string Location, string Body) Get(string uri)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri.StartsWith("http") ? uri : BaseUri + uri);
            request.AllowAutoRedirect = false;
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            catch (WebException) { return (0, null, null); }
            using (response)
            {
                return (response.StatusCode, response.Headers["Location"], new StreamReader(response.GetResponseStream()).ReadToEnd());
            }
        }

        private void WriteConfig(string path, string service, string clientId, string clientSecret)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(new
            {
                ServiceName = service, Provider.AuthorizeUri, Provider.TokenUri, RedirectUri = BaseUri + "auth/" + service,
                Scope = "read", ClientId = clientId, ClientSecret = clientSecret
            }));
        }

        private static string ReadCommandLine(string procFolder)
        {
            try { return File.ReadAllText(Path.Combine(procFolder, "cmdline")); }
            catch (Exception) { return string.Empty; }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void Copy(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }
}
