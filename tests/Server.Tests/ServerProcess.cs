/*
 * Builds a copy of the container server in a new temp folder, installs test plug-ins into its
 * Connectors folder, starts it under mono and blocks until a Thrift call succeeds. The transport,
 * protocol, port and pipe names are folded into one parameter string for the server. The
 * constructor runs in a fixed order: copy the server output, install plug-ins, write the
 * certificate for Tls, let the subclass Prepare the folder, then pick a port and launch. Connect
 * builds a client for the same transport and protocol, and Stop and Dispose end the process and
 * delete the folder. The three subclasses differ only in settings and in what Prepare adds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using Prism.ETL.Shared;
using Thrift.Protocol;
using Thrift.Transport;

namespace Server.Tests
{
    /// <summary>
    /// The container server as a user starts it: its build output copied to a folder of its own, the test plug-ins
    /// installed in Connectors/&lt;folder&gt;/ (TestRows, TestLive, and OldRows declaring API version 9.0) with any other
    /// plug-in given (its folder's files copied), then `mono Fenbeno.Connectors.Container.Server.exe -zkOff:true
    /// -Parameter "..."`; stopped with SIGTERM.
    /// </summary>
    public abstract class ServerProcess : IDisposable
    {
        /// <summary>
        /// Four levels up from the test binaries' folder; the server build and the plug-in builds
        /// are found relative to it.
        /// </summary>
        private static readonly string tests = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        private readonly Process process;
        private readonly string transport;
        private readonly bool compact;

        protected ServerProcess(string transport, string protocol, string parameters, params (string folder, string from)[] plugins)
        {
            this.transport = transport;
            // Any protocol other than Compact gives a binary-protocol client in Connect.
            compact = protocol == "Compact";
            // A new GUID for each instance, so each instance gets a folder of its own.
            Root = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(tests, "../Fenbeno.Connectors.Container.Server/bin/Debug/net48"), Root);
            Install("TestRows", "TestConnector");
            Install("OldRows", "TestConnector");
            // The same TestConnector build as TestRows, but this file makes its descriptor declare
            // 9.0 instead of its assembly's file version.
            File.WriteAllText(Path.Combine(Root, "Connectors/OldRows/ApiVersion.txt"), "9.0");
            Install("TestLive", "LiveConnector");
            foreach (var plugin in plugins)
            {
                // Copy throws if a file already exists, so an extra plug-in must not go into a
                // folder installed above.
                Copy(plugin.from, Path.Combine(Root, "Connectors", plugin.folder));
            }
            if (transport == "Tls")
            {
                MakeCertificate();
            }
            // Runs after the plug-ins and any certificate are in place and before the port is
            // chosen and the process starts, so an override can still change any of them.
            Prepare();

            // The port is only checked free at this moment; the server binds it later.
            Port = FreePort();
            PipeName = "server-tests-" + Port;
            // For example, Tcp with port 40123 gives
            // Transport=Tcp;Protocol=Binary;Port=40123;PipeName=server-tests-40123;ManagementPipeName=server-tests-40123-m;
            // followed by the subclass's own settings.
            var all = $"Transport={transport};Protocol={protocol};Port={Port};PipeName={PipeName};ManagementPipeName={PipeName}-m;{parameters}";
            process = Process.Start(new ProcessStartInfo("mono", "Fenbeno.Connectors.Container.Server.exe " + Arguments(all))
            {
                WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            // Handlers are attached before BeginOutputReadLine, so no line is missed; each stream
            // also adds a null when it ends.
            process.OutputDataReceived += (s, e) => Output.Add(e.Data);
            process.ErrorDataReceived += (s, e) => Output.Add(e.Data);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // The constructor returns only once the server answers, and throws if it never does.
            WaitUntilServing();
        }

        /// <summary>
        /// Test mode (no ZooKeeper) unless a server says otherwise.
        /// </summary>
        protected virtual string Arguments(string parameters) => $"-zkOff:true -Parameter \"{parameters}\"";

        /// <summary>
        /// Anything else a server needs in its folder before it starts.
        /// </summary>
        protected virtual void Prepare()
        {
        }

        public string Root { get; }
        public int Port { get; }
        public string PipeName { get; }
        public List<string> Output { get; } = new List<string>();
        /// <summary>
        /// The file is read again on every access, so it shows whatever the server has logged so
        /// far.
        /// </summary>
        public string Log => File.ReadAllText(Path.Combine(Root, "Logs/ConnectorsContainer.log"));

        public DataReaderService.Client Connect()
        {
            TTransport channel;
            switch (transport)
            {
                case "Pipes":
                    channel = new TNamedPipeClientTransport(PipeName);
                    break;
                case "Tls":
                    var tcp = new TcpClient("localhost", Port);
                    // The callback accepts whatever certificate the server presents, so the
                    // self-signed one from MakeCertificate passes; the name given is localhost,
                    // which matches its CN.
                    var ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => true);
                    ssl.AuthenticateAsClient("localhost");
                    channel = new TStreamTransport(ssl, ssl);
                    break;
                default:
                    channel = new TSocket("localhost", Port);
                    break;
            }
            channel.Open();
            // The protocol is chosen from the same setting the server was started with.
            return new DataReaderService.Client(compact ? (TProtocol) new TCompactProtocol(channel) : new TBinaryProtocol(channel));
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free loopback port; the listener is
            // stopped at once so the number can be handed on.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static ConnectionParameters Parameters(string provider, params string[] nameValues)
        {
            var parameters = new Dictionary<string, string> {{"ProviderType", provider}};
            // Names and values alternate, so the count must be even. For example, ("Rows", "5")
            // adds Rows=5 beside ProviderType, and a repeated name keeps its last value.
            for (var i = 0; i < nameValues.Length; i += 2)
            {
                parameters[nameValues[i]] = nameValues[i + 1];
            }
            return new ConnectionParameters {Parameters = parameters};
        }

        public void Stop()
        {
            // This also lets Dispose run after an earlier Stop.
            if (process.HasExited) return;
            // SIGTERM is sent through sh so the server can shut down by itself; Process.Start can
            // return null, hence the conditional call.
            Process.Start("sh", $"-c \"kill -TERM {process.Id}\"")?.WaitForExit();
            // A server still running after 20 seconds is killed outright.
            if (!process.WaitForExit(20000))
            {
                process.Kill();
            }
        }

        public virtual void Dispose()
        {
            Stop();
            // Removes the copied server, plug-ins, certificate files and logs together.
            Directory.Delete(Root, true);
        }

        protected virtual void WaitUntilServing()
        {
            // Makes up to 61 attempts 500 ms apart, about 30 seconds. The filter stops retrying
            // once the process has exited or the last attempt fails, and the exception then
            // reaches the constructor.
            for (var i = 0; ; i++)
            {
                try
                {
                    using (var client = Connect())
                    {
                        // Needs the TestLive plug-in, which the constructor installs for every
                        // server.
                        client.GetManifest("TestLive");
                        return;
                    }
                }
                catch (Exception) when (i < 60 && !process.HasExited)
                {
                    Thread.Sleep(500);
                }
            }
        }

        private void Install(string folder, string plugin)
        {
            var target = Directory.CreateDirectory(Path.Combine(Root, "Connectors", folder)).FullName;
            // Only the plug-in's dll is copied, from its own build output and under its own name.
            File.Copy(Path.Combine(tests, $"Server.Tests/{plugin}/bin/Debug/net48/{plugin}.dll"), Path.Combine(target, plugin + ".dll"));
        }

        /// <summary>
        /// A self-signed certificate in the file and under the password the default Certificate settings name.
        /// </summary>
        private void MakeCertificate()
        {
            // The export password is the MD5 hash of a fixed string, written as uppercase hex.
            var password = string.Concat(System.Security.Cryptography.MD5.Create()
                .ComputeHash(System.Text.Encoding.ASCII.GetBytes("<certificate-password>")).Select(b => b.ToString("X2")));
            // Key and certificate files are written to Root, Run's working directory; the
            // certificate's CN is localhost and it lasts two days.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 2 -subj /CN=localhost");
            // Bundles key and certificate into the PKCS#12 file the server loads, with SHA1-3DES
            // encryption and a SHA1 MAC.
            Run("openssl", $"pkcs12 -export -out Prism.ETL.Shared.dlr -inkey key.pem -in cert.pem -passout pass:{password} -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
        }

        private void Run(string program, string arguments)
        {
            var run = Process.Start(new ProcessStartInfo(program, arguments) {WorkingDirectory = Root, UseShellExecute = false, RedirectStandardError = true});
            // Standard error is read to the end before waiting, so a full pipe cannot stall the
            // tool; its text is dropped.
            run.StandardError.ReadToEnd();
            run.WaitForExit();
        }

        private static void Copy(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The relative path is cut after from and one separator, so from must not end in a
                // separator. For example, from/lib/a.dll lands at to/lib/a.dll.
                var target = Path.Combine(to, file.Substring(from.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Throws if the target file already exists.
                File.Copy(file, target);
            }
        }
    }

    public class TcpServer : ServerProcess
    {
        public TcpServer() : base("Tcp", "Binary", "BinarySerialization=Protobuf;MaxPreviewDataSize=7;MaxBufferSize=1")
        {
        }

        /// <summary>
        /// Refused at the start: TestRows in the Connectors folder itself declaring API version 9.0, and Broken/A.dll and
        /// B.dll, each the first kilobyte of a plug-in.
        /// </summary>
        protected override void Prepare()
        {
            // The TestRows dll is the source both for the loose copy and for the truncated ones.
            var dll = Path.Combine(Root, "Connectors/TestRows/TestConnector.dll");
            File.Copy(dll, Path.Combine(Root, "Connectors/TestConnector.dll"));
            File.WriteAllText(Path.Combine(Root, "Connectors/ApiVersion.txt"), "9.0");
            Directory.CreateDirectory(Path.Combine(Root, "Connectors/Broken"));
            foreach (var name in new[] {"A.dll", "B.dll"})
            {
                // Each file holds the first 1024 bytes of that dll.
                File.WriteAllBytes(Path.Combine(Root, "Connectors/Broken", name), File.ReadAllBytes(dll).Take(1024).ToArray());
            }
        }
    }

    public class PipesServer : ServerProcess
    {
        public PipesServer() : base("Pipes", "Compact", "BinarySerialization=Avro;SessionTimeout=0.1")
        {
        }
    }

    public class TlsServer : ServerProcess
    {
        public TlsServer() : base("Tls", "Binary", "BinarySerialization=Protobuf")
        {
        }
    }
}
