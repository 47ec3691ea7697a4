using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using ZooKeeperNet;

namespace Prism.ETL.Discovery
{
    /// <summary>
    /// Announces services in ZooKeeper under one root path: a persistent node zkPath/ServiceName holds the service
    /// description as JSON, and an ephemeral sequential child zkPath/ServiceName/instance-NNNNNNNNNN holds the
    /// parameters of this instance as JSON, so the instance leaves with its session. A watch on the root's children
    /// reports each announced service whose node someone else deleted through onServiceRemoved.
    /// </summary>
    public class DiscoveryManager : IWatcher
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DiscoveryManager).FullName);
        private static readonly TimeSpan SessionTimeout = TimeSpan.FromSeconds(10);
        private static readonly JsonConverter[] Converters = { new StringEnumConverter() };

        private readonly string zkPath;
        private readonly Action<string> onServiceRemoved;
        private readonly ManualResetEvent connected = new ManualResetEvent(false);
        private readonly ZooKeeper zk;

        // Service name (any case) -> path of this instance's node, for each service this instance announced.
        private readonly Dictionary<string, string> instances = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DiscoveryManager(string zkConnectionString, string zkPath, Action<string> onServiceRemoved)
        {
            this.zkPath = zkPath;
            this.onServiceRemoved = onServiceRemoved;
            zk = new ZooKeeper(zkConnectionString, SessionTimeout, this);
            if (!connected.WaitOne(SessionTimeout))
            {
                zk.Dispose();
                throw new TimeoutException($"ZooKeeper at {zkConnectionString} did not answer");
            }

            var path = string.Empty;
            foreach (var part in zkPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                path += "/" + part;
                Create(path, null, CreateMode.Persistent);
            }

            zk.GetChildren(zkPath, true);
        }

        /// <summary>
        /// Writes the service node (creating it or replacing its description) and this instance's node; a service
        /// announced again gets a new instance node in place of the old one.
        /// </summary>
        public void CreateInstance(ServiceInstanceData service)
        {
            var servicePath = $"{zkPath}/{service.ServiceName}";
            var description = Json(service.ServiceDescription);
            if (!Create(servicePath, description, CreateMode.Persistent))
            {
                zk.SetData(servicePath, description, -1);
            }

            lock (instances)
            {
                if (instances.TryGetValue(service.ServiceName, out var old))
                {
                    Delete(old);
                }

                var instance = zk.Create(servicePath + "/instance-", Json(service.InstanceParameters), CreateMode.EphemeralSequential);
                instances[service.ServiceName] = instance;
                Log.Info($"Announced {service.ServiceName} at {instance}");
            }
        }

        /// <summary>
        /// Removes this instance's node and the service node, unless other instances still serve it. A service this
        /// instance does not (or no longer) announce has nothing to remove. False when ZooKeeper refused.
        /// </summary>
        public bool RemoveServiceInstance(string provider)
        {
            string instance;
            lock (instances)
            {
                if (!instances.TryGetValue(provider, out instance)) return true;
                instances.Remove(provider);
            }

            return Remove(instance);
        }

        /// <summary>Removes everything this instance announced and closes the session.</summary>
        public void CleanUp()
        {
            List<string> announced;
            lock (instances)
            {
                announced = instances.Values.ToList();
                instances.Clear();
            }

            foreach (var instance in announced)
            {
                Remove(instance);
            }

            zk.Dispose();
        }

        public void Process(WatchedEvent @event)
        {
            if (@event.Type == EventType.None)
            {
                if (@event.State == KeeperState.SyncConnected) connected.Set();
                return;
            }

            if (@event.Type != EventType.NodeChildrenChanged || @event.Path != zkPath) return;

            List<string> removed;
            lock (instances)
            {
                try
                {
                    // Watches fire once: reading the children sets it again.
                    var services = zk.GetChildren(zkPath, true);
                    removed = instances.Keys.Where(name => !services.Contains(name)).ToList();
                }
                catch (KeeperException e)
                {
                    Log.Warn(e.Message);
                    return;
                }

                removed.ForEach(name => instances.Remove(name));
            }

            foreach (var name in removed)
            {
                Log.Info($"Service {name} was removed from {zkPath}");
                onServiceRemoved(name);
            }
        }

        private bool Remove(string instance)
        {
            try
            {
                Delete(instance);
                Delete(instance.Substring(0, instance.LastIndexOf('/')));
                return true;
            }
            catch (KeeperException e)
            {
                Log.Warn(e.Message);
                return false;
            }
        }

        /// <summary>False when the node already exists.</summary>
        private bool Create(string path, byte[] data, CreateMode mode)
        {
            try
            {
                zk.Create(path, data, mode);
                return true;
            }
            catch (KeeperException e) when (e.ErrorCode == KeeperException.NodeExists)
            {
                return false;
            }
        }

        /// <summary>A node already gone, or one other instances still hang under, is left as it is.</summary>
        private void Delete(string path)
        {
            try
            {
                zk.Delete(path, -1);
            }
            catch (KeeperException e) when (e.ErrorCode == KeeperException.NoNode || e.ErrorCode == KeeperException.NotEmpty)
            {
            }
        }

        private static byte[] Json(object value)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Converters));
        }
    }
}
