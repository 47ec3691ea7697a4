/*
 * Exercises DiscoveryManager against a local ZooKeeper server, each test under a fresh root. A
 * manager writes a persistent service node holding a JSON description and, under it, an instance
 * node holding JSON parameters. It reports services deleted by others through the callback that
 * feeds the removed collection. The Zk class is a separate session that reads, checks and deletes
 * nodes as another client would.
 */
using Newtonsoft.Json.Linq;
using Prism.ETL.Discovery;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Xunit;
using ZooKeeperNet;

namespace Discovery.Tests
{
    /// <summary>Against the ZooKeeper server on 127.0.0.1:2181 (Prism.ETL.Discovery/zookeeper.sh starts it).</summary>
    public class DiscoveryManagerTests : IDisposable
    {
                /// <summary>
                /// A fresh GUID root per test instance keeps tests from seeing each other's nodes.
                /// </summary>
                private readonly string root = "/discovery-tests/" + Guid.NewGuid().ToString("N");
        private readonly Zk zk = new Zk();
        /// <summary>
        /// Collects the service names the managers report as deleted by someone else, so tests can
        /// wait on them with a timeout.
        /// </summary>
        private readonly BlockingCollection<string> removed = new BlockingCollection<string>();

        public void Dispose() => zk.Dispose();

        /// <summary>
        /// Every call creates a separate manager, and all of them share the root and the removed
        /// callback.
        /// </summary>
        private DiscoveryManager Manager() => new DiscoveryManager("127.0.0.1:2181", root, removed.Add);

        private static ServiceInstanceData Service(string name, int port) => new ServiceInstanceData
        {
            ServiceName = name,
            ServiceDescription = new Dictionary<string, string> { ["Name"] = name + " connector" },
            InstanceParameters = new Dictionary<string, object> { ["Provider"] = name, ["Port"] = port }
        };

        [Fact]
        public void AnnouncesServiceWithEphemeralInstanceAndRemovesIt()
        {
            var manager = Manager();
            manager.CreateInstance(Service("Sql", 9095));

            Assert.Equal("Sql connector", (string)zk.Read(root + "/Sql")["Name"]);
            var instance = $"{root}/Sql/{Assert.Single(zk.GetChildren(root + "/Sql", false))}";
            Assert.Equal(9095, (int)zk.Read(instance)["Port"]);
            // A nonzero EphemeralOwner means the instance node belongs to the manager's session.
            Assert.NotEqual(0, zk.Exists(instance, false).EphemeralOwner);

            // announced again (an updated connector): one instance node, the new parameters
            manager.CreateInstance(Service("Sql", 9096));
            // A second announcement of the same service replaces the instance, leaving one child
            // with port 9096.
            Assert.Equal(9096, (int)zk.Read($"{root}/Sql/{Assert.Single(zk.GetChildren(root + "/Sql", false))}")["Port"]);

            // Removal matches the name without regard to case. The second call for the same
            // service still returns true after the node is gone.
            Assert.True(manager.RemoveServiceInstance("SQL"));
            Assert.Null(zk.Exists(root + "/Sql", false));
            Assert.True(manager.RemoveServiceInstance("Sql"));
            manager.CleanUp();
        }

        [Fact]
        public void ServiceDeletedBySomeoneElseIsReportedEachTime()
        {
            var manager = Manager();
            manager.CreateInstance(Service("A", 1));
            manager.CreateInstance(Service("B", 1));
            manager.CreateInstance(Service("C", 1));

            foreach (var name in new[] { "A", "B" })
            {
                zk.DeleteAll($"{root}/{name}");
                // Each outside deletion is reported within 5 seconds, once per service and in the
                // order they were deleted.
                Assert.True(removed.TryTake(out var reported, 5000));
                Assert.Equal(name, reported);
                Assert.True(manager.RemoveServiceInstance(name));
            }

            Assert.NotNull(zk.Exists(root + "/C", false));
            manager.CleanUp();
            // Cleanup removes "C" without a report, and no late report for A or B arrives within
            // 500 ms.
            Assert.False(removed.TryTake(out _, 500));
        }

        [Fact]
        public void CleanUpLeavesServicesOtherInstancesStillServe()
        {
            var first = Manager();
            var second = Manager();
            first.CreateInstance(Service("Shared", 1));
            first.CreateInstance(Service("Own", 1));
            second.CreateInstance(Service("Shared", 2));

            // "Own" goes, but "Shared" stays because the second manager still has an instance
            // there with port 2.
            first.CleanUp();
            Assert.Null(zk.Exists(root + "/Own", false));
            Assert.Equal(2, (int)zk.Read($"{root}/Shared/{Assert.Single(zk.GetChildren(root + "/Shared", false))}")["Port"]);

            second.CleanUp();
            Assert.Empty(zk.GetChildren(root, false));
            // Deletions made by the managers' own cleanup are never reported.
            Assert.Equal(0, removed.Count);
        }
    }

    /// <summary>A session of its own on the test server, to look at and delete nodes as someone else.</summary>
    internal class Zk : ZooKeeper
    {
        public Zk() : this(new ConnectWatcher()) { }

        /// <summary>
        /// Waits up to 10 seconds for SyncConnected before the constructor returns.
        /// </summary>
        private Zk(ConnectWatcher watcher) : base("127.0.0.1:2181", TimeSpan.FromSeconds(10), watcher) => watcher.Connected.WaitOne(10000);

        /// <summary>
        /// Node data is read as UTF-8 text and parsed as a JSON object, without setting a watch.
        /// </summary>
        public JObject Read(string path) => JObject.Parse(Encoding.UTF8.GetString(GetData(path, false, null)));

        /// <summary>
        /// ZooKeeper only deletes nodes that have no children, so children are removed first.
        /// Version -1 matches any version.
        /// </summary>
        public void DeleteAll(string path)
        {
            GetChildren(path, false).ForEach(child => DeleteAll(path + "/" + child));
            Delete(path, -1);
        }

        private class ConnectWatcher : IWatcher
        {
            public readonly ManualResetEvent Connected = new ManualResetEvent(false);
            /// <summary>
            /// Only the SyncConnected state signals the event, and other states are ignored.
            /// </summary>
            public void Process(WatchedEvent @event) { if (@event.State == KeeperState.SyncConnected) Connected.Set(); }
        }
    }
}
