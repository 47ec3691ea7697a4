/*
 * Runs the container server in its own process with TCP management and a fresh ZooKeeper path,
 * then checks what it announces. The test's Zk session inspects the nodes, and management calls go
 * over framed Thrift TCP. The constructor waits until management lists two connectors before any
 * test runs. Dispose stops the server and deletes its path. Until polls a condition every 500 ms,
 * ignoring errors, for about 30 seconds.
 */
using Fenbeno.Connectors.Container.Management;
using System;
using System.Threading;
using Server.Tests;
using Thrift.Protocol;
using Thrift.Transport;
using Xunit;

namespace Discovery.Tests
{
    /// <summary>
    /// The container server started as the README's full start does, without -zkOff, with the Server tests'
    /// plug-ins, announcing under a ZkPath of its own on the test ZooKeeper server; managed over TCP.
    /// </summary>
    public class AnnouncingServer : ServerProcess
    {
        /// <summary>
        /// A GUID in "N" format, 32 hex digits without hyphens, gives each server its own ZooKeeper
        /// root, and FreePort supplies the management port.
        /// </summary>
        public AnnouncingServer() : this("/container-tests/" + Guid.NewGuid().ToString("N"), FreePort())
        {
        }

        private AnnouncingServer(string zkRoot, int managementPort)
            : base("Tcp", "Binary", $"ManagementTransport=Tcp;ManagementPort={managementPort};ZkPath={zkRoot}")
        {
            ZkRoot = zkRoot;
            ManagementPort = managementPort;
        }

        /// <summary>
        /// All parameters reach the server as one quoted -Parameter argument.
        /// </summary>
        protected override string Arguments(string parameters) => $"-Parameter \"{parameters}\"";
        public string ZkRoot { get; }
        public int ManagementPort { get; }
    }

    public class ContainerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance per test, so each test gets its own server process
        /// and root.
        /// </summary>
        private readonly AnnouncingServer server = new AnnouncingServer();
        private readonly string root;
        private readonly Zk zk = new Zk();

        public ContainerTests()
        {
            root = server.ZkRoot;
            // Management calls may fail while the process starts, and Until swallows those
            // failures.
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
            // The announced port is the server's own service port.
            Assert.Equal(server.Port, (int)parameters["Port"]);
            Assert.Equal("Plain", (string)parameters["DataBlockManagement"]);
            // the connector's own instance description overrides the container's values
            Assert.Equal("1", (string)zk.Read($"{root}/TestLive/{Assert.Single(zk.GetChildren(root + "/TestLive", false))}")["DataBlockManagement"]);

            // Czxid is the transaction id that created the node. A larger value after Sync shows
            // the node was deleted and created again.
            var created = zk.Exists(instance, false).Czxid;
            // Manage needs a result, so void management calls return 0.
            Manage(c => { c.Sync(); return 0; });
            // the nodes were removed and written again (a new service node counts its instances from 0 again)
            Assert.True(zk.Exists($"{root}/TestRows/{Assert.Single(zk.GetChildren(root + "/TestRows", false))}", false).Czxid > created);
            Assert.Equal(2, Manage(c => c.List()).Count);
        }

        [Fact]
        public void ConnectorRemovedThroughManagementOrFromZooKeeperLeavesBoth()
        {
            // Removing through management also deletes the service node in ZooKeeper.
            Manage(c => { c.Remove("TestRows"); return 0; });
            Assert.Null(zk.Exists(root + "/TestRows", false));

            // Deleting the other connector's nodes from outside makes the container drop that
            // connector too, which is why the test polls until the list is empty.
            zk.DeleteAll(root + "/TestLive");
            Until(() => Manage(c => c.List()).Count == 0);
            Assert.Empty(zk.GetChildren(root, false));
        }

        public void Dispose()
        {
            // The server is stopped before its root is deleted.
            server.Dispose();
            zk.DeleteAll(root);
            zk.Dispose();
        }

        /// <summary>
        /// Each call opens its own framed TCP transport, and the using block closes it after the
        /// call.
        /// </summary>
        private T Manage<T>(Func<ConnectorService.Client, T> call)
        {
            using (var transport = new TFramedTransport(new TSocket("localhost", server.ManagementPort)))
            {
                transport.Open();
                return call(new ConnectorService.Client(new TBinaryProtocol(transport)));
            }
        }

        /// <summary>
        /// Tries i = 0 through 60, sleeping 500 ms between tries, about 30 seconds in all.
        /// Exceptions are swallowed only while i &lt; 60. At i = 60 an exception propagates, and a
        /// false result fails the assertion.
        /// </summary>
        private static void Until(Func<bool> done)
        {
            for (var i = 0; ; i++)
            {
                try
                {
                    if (done()) return;
                }
                catch (Exception) when (i < 60)
                {
                }
                Assert.True(i < 60, "the server did not get there");
                Thread.Sleep(500);
            }
        }
    }
}
