// Stands in for the wire layer of a .NET ZooKeeper client: the calls of ZooKeeper's C client (Debian's
// libzookeeper-mt2, zookeeper.h of 3.8) that ZooKeeper.cs makes, and the C structs they take.
using System;
using System.Runtime.InteropServices;

namespace ZooKeeperNet
{
    internal static class Native
    {
        private const string Lib = "libzookeeper_mt.so.2";

        // typedef void (*watcher_fn)(zhandle_t *zh, int type, int state, const char *path, void *watcherCtx);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void WatcherFn(IntPtr zh, int type, int state, IntPtr path, IntPtr watcherCtx);

        [StructLayout(LayoutKind.Sequential)]
        public struct StringVector
        {
            public int Count;
            public IntPtr Data; // char **
        }

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr zookeeper_init(string host, WatcherFn fn, int recvTimeout, IntPtr clientId, IntPtr context, int flags);

        // ZOO_LOG_LEVEL_WARN: the library logs to stderr, and at its default level every session it opens.
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void zoo_set_debug_level(int level);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int zookeeper_close(IntPtr zh);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int zoo_create(IntPtr zh, string path, byte[] value, int valueLen, IntPtr acl, int mode, byte[] pathBuffer, int pathBufferLen);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int zoo_delete(IntPtr zh, string path, int version);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int zoo_exists(IntPtr zh, string path, int watch, [Out] Stat stat);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int zoo_get(IntPtr zh, string path, int watch, byte[] buffer, ref int bufferLen, [Out] Stat stat);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int zoo_set(IntPtr zh, string path, byte[] buffer, int bufLen, int version);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int zoo_get_children(IntPtr zh, string path, int watch, out StringVector strings);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int deallocate_String_vector(ref StringVector v);

        // struct ACL_vector ZOO_OPEN_ACL_UNSAFE is a global of the library: its address is handed to zoo_create.
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string file, int mode);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr handle, string name);

        public static readonly IntPtr OpenAclUnsafe = dlsym(dlopen(Lib, 2 /* RTLD_NOW */), "ZOO_OPEN_ACL_UNSAFE");
    }
}
