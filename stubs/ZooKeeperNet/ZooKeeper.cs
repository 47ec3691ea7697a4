// Stands in for a .NET ZooKeeper client: a session on a ZooKeeper ensemble with the node calls, watches and
// errors that Prism.ETL.Discovery uses, each handed to Debian's libzookeeper-mt2 (see Native.cs).
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ZooKeeperNet
{
    public enum CreateMode
    {
        Persistent = 0,
        Ephemeral = 1,
        PersistentSequential = 2,
        EphemeralSequential = 3
    }

    public enum EventType
    {
        None = -1,
        NodeCreated = 1,
        NodeDeleted = 2,
        NodeDataChanged = 3,
        NodeChildrenChanged = 4,
        NotWatching = -2
    }

    public enum KeeperState
    {
        Expired = -112,
        AuthFailed = -113,
        Connecting = 1,
        Associating = 2,
        SyncConnected = 3,
        ReadOnly = 5,
        NotConnected = 999
    }

    public class WatchedEvent
    {
        public EventType Type { get; internal set; }
        public KeeperState State { get; internal set; }
        public string Path { get; internal set; }
    }

    public interface IWatcher
    {
        void Process(WatchedEvent @event);
    }

    /// <summary>The node's metadata (struct Stat of the C client).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public class Stat
    {
        public long Czxid;
        public long Mzxid;
        public long Ctime;
        public long Mtime;
        public int Version;
        public int Cversion;
        public int Aversion;
        public long EphemeralOwner;
        public int DataLength;
        public int NumChildren;
        public long Pzxid;
    }

    public class KeeperException : Exception
    {
        public const int Closing = -116;
        public const int NoNode = -101;
        public const int NodeExists = -110;
        public const int NotEmpty = -111;

        public KeeperException(int code, string path) : base($"ZooKeeper error {code} for {path}")
        {
            ErrorCode = code;
        }

        public int ErrorCode { get; }
    }

    /// <summary>
    /// One session. Nodes are created with the open ACL (ZOO_OPEN_ACL_UNSAFE). Watch events arrive on the C
    /// library's thread and are handed to the watcher on the thread pool, so the watcher may call back into the
    /// session (a synchronous call on the library's own thread would never complete). One call at a time.
    /// </summary>
    public class ZooKeeper : IDisposable
    {
        private readonly IWatcher watcher;
        // Kept in a field for the life of the session: the C library calls it from its own thread.
        private readonly Native.WatcherFn watcherFn;
        // Calls take turns with closing, so none runs on a closed handle.
        private readonly object gate = new object();
        private IntPtr handle;

        public ZooKeeper(string connectString, TimeSpan sessionTimeout, IWatcher watcher)
        {
            this.watcher = watcher;
            watcherFn = OnWatch;
            Native.zoo_set_debug_level(2);
            handle = Native.zookeeper_init(connectString, watcherFn, (int)sessionTimeout.TotalMilliseconds, IntPtr.Zero, IntPtr.Zero, 0);
            if (handle == IntPtr.Zero)
            {
                throw new InvalidOperationException($"zookeeper_init failed for {connectString}");
            }

            // Under Mono a process does not end while the library's threads, which called into it, still run.
            AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
        }

        private void OnWatch(IntPtr zh, int type, int state, IntPtr path, IntPtr watcherCtx)
        {
            var e = new WatchedEvent { Type = (EventType)type, State = (KeeperState)state, Path = Utf8(path) };
            // No event reaches the watcher once the session is closed.
            ThreadPool.QueueUserWorkItem(_ => { if (handle != IntPtr.Zero) watcher?.Process(e); });
        }

        /// <summary>Returns the path created (with its counter for a sequential mode).</summary>
        public string Create(string path, byte[] data, CreateMode createMode)
        {
            var created = new byte[path.Length * 4 + 16];
            Check(Call(h => Native.zoo_create(h, path, data, data?.Length ?? -1, Native.OpenAclUnsafe, (int)createMode, created, created.Length)), path);
            return Encoding.UTF8.GetString(created, 0, Array.IndexOf(created, (byte)0));
        }

        public void Delete(string path, int version)
        {
            Check(Call(h => Native.zoo_delete(h, path, version)), path);
        }

        /// <summary>Null when the node does not exist.</summary>
        public Stat Exists(string path, bool watch)
        {
            var stat = new Stat();
            var rc = Call(h => Native.zoo_exists(h, path, watch ? 1 : 0, stat));
            if (rc == KeeperException.NoNode) return null;
            Check(rc, path);
            return stat;
        }

        public byte[] GetData(string path, bool watch, Stat stat)
        {
            // A node holds at most about 1 MB (jute.maxbuffer).
            var buffer = new byte[1 << 20];
            var length = buffer.Length;
            Check(Call(h => Native.zoo_get(h, path, watch ? 1 : 0, buffer, ref length, stat ?? new Stat())), path);
            if (length < 0) return null;
            var data = new byte[length];
            Array.Copy(buffer, data, length);
            return data;
        }

        public void SetData(string path, byte[] data, int version)
        {
            Check(Call(h => Native.zoo_set(h, path, data, data?.Length ?? -1, version)), path);
        }

        public List<string> GetChildren(string path, bool watch)
        {
            var vector = default(Native.StringVector);
            Check(Call(h => Native.zoo_get_children(h, path, watch ? 1 : 0, out vector)), path);
            var children = new List<string>(vector.Count);
            for (var i = 0; i < vector.Count; i++)
            {
                children.Add(Utf8(Marshal.ReadIntPtr(vector.Data, i * IntPtr.Size)));
            }
            Native.deallocate_String_vector(ref vector);
            return children;
        }

        /// <summary>Closes the session; its ephemeral nodes go with it.</summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (handle == IntPtr.Zero) return;
                AppDomain.CurrentDomain.ProcessExit -= OnProcessExit;
                Native.zookeeper_close(handle);
                handle = IntPtr.Zero;
            }
        }

        private int Call(Func<IntPtr, int> call)
        {
            lock (gate)
            {
                return handle == IntPtr.Zero ? KeeperException.Closing : call(handle);
            }
        }

        private void OnProcessExit(object sender, EventArgs e) => Dispose();

        private static void Check(int rc, string path)
        {
            if (rc != 0) throw new KeeperException(rc, path);
        }

        private static string Utf8(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            var length = 0;
            while (Marshal.ReadByte(p, length) != 0) length++;
            var bytes = new byte[length];
            Marshal.Copy(p, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
