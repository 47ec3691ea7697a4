using Fenbeno.Connectors.Container.Management;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Thrift.Protocol;
using Thrift.Transport;
using Xunit;

namespace Discovery.Tests
{
    /// <summary>
    /// The container server started as the README's full start does, without -zkOff: its build output copied to a
    /// folder of its own with the Server tests' plug-ins in Connectors/TestRows and Connectors/TestLive, announcing
    /// under a ZkPath of its own on the test ZooKeeper server; managed over TCP.
    /// </summary>
    public class ContainerTests : IDisposable
    {
        private static readonly string tests = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        private readonly string root = "/container-tests/" + Guid.NewGuid().ToString("N");
        private readonly string folder = Path.Combine(Path.GetTempPath(), "container-tests-" + Guid.NewGuid().ToString("N"));
        private readonly int port = FreePort();
        private readonly int managementPort = FreePort();
        private readonly Zk zk = new Zk();
        private readonly Process server;

        public ContainerTests()
        {
            var output = Path.Combine(tests, "../002_FenbenoConnectorsContainerServer/bin/Debug/net48");
            foreach (var file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(folder, file.Substring(output.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }

            Install("TestRows", "TestConnector");
            Install("TestLive", "LiveConnector");
            var parameters = $"Port={port};ManagementTransport=Tcp;ManagementPort={managementPort};ZkPath={root}";
            server = Process.Start(new ProcessStartInfo("mono", $"Fenbeno.Connectors.Container.Server.exe -Parameter \"{parameters}\"")
            {
                WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            });
            server.OutputDataReceived += (s, e) => { };
            server.ErrorDataReceived += (s, e) => { };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            Until(() => Manage(c => c.List()).Count == 2);
        }

        [Fact]
        public void AnnouncesEachConnectorOnStartAndAgainOnSync()
        {
            var description = zk.Read(root + "/TestRows");
            Assert.Equal("TestRows", (string)description["Name"]);
            Assert.Equal("Test", (string)description["Category"]);
            var instance = $"{root}/TestRows/{Assert.Single(zk.GetChildren(root + "/TestRows", false))}";
            var parameters = zk.Read(instance);
            Assert.Equal("TestRows", (string)parameters["Provider"]);
            Assert.Equal(port, (int)parameters["Port"]);
            Assert.Equal("Plain", (string)parameters["DataBlockManagement"]);
            // the connector's own instance description overrides the container's values
            Assert.Equal("1", (string)zk.Read($"{root}/TestLive/{Assert.Single(zk.GetChildren(root + "/TestLive", false))}")["DataBlockManagement"]);

            var created = zk.Exists(instance, false).Czxid;
            Manage(c => { c.Sync(); return 0; });
            // the nodes were removed and written again (a new service node counts its instances from 0 again)
            Assert.True(zk.Exists($"{root}/TestRows/{Assert.Single(zk.GetChildren(root + "/TestRows", false))}", false).Czxid > created);
            Assert.Equal(2, Manage(c => c.List()).Count);
        }

        [Fact]
        public void ConnectorRemovedThroughManagementOrFromZooKeeperLeavesBoth()
        {
            Manage(c => { c.Remove("TestRows"); return 0; });
            Assert.Null(zk.Exists(root + "/TestRows", false));

            zk.DeleteAll(root + "/TestLive");
            Until(() => Manage(c => c.List()).Count == 0);
            Assert.Empty(zk.GetChildren(root, false));
        }

        public void Dispose()
        {
            Process.Start("kill", $"-TERM {server.Id}")?.WaitForExit();
            if (!server.WaitForExit(20000))
            {
                server.Kill();
            }
            Directory.Delete(folder, true);
            zk.DeleteAll(root);
            zk.Dispose();
        }

        private T Manage<T>(Func<ConnectorService.Client, T> call)
        {
            using (var transport = new TFramedTransport(new TSocket("localhost", managementPort)))
            {
                transport.Open();
                return call(new ConnectorService.Client(new TBinaryProtocol(transport)));
            }
        }

        private void Until(Func<bool> done)
        {
            for (var i = 0; ; i++)
            {
                try
                {
                    if (done()) return;
                }
                catch (Exception) when (i < 60 && !server.HasExited)
                {
                }
                Assert.True(i < 60 && !server.HasExited, "the server did not get there");
                Thread.Sleep(500);
            }
        }

        private void Install(string provider, string plugin)
        {
            var target = Directory.CreateDirectory(Path.Combine(folder, "Connectors", provider)).FullName;
            File.Copy(Path.Combine(tests, $"Server.Tests/{plugin}/bin/Debug/net48/{plugin}.dll"), Path.Combine(target, plugin + ".dll"));
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
