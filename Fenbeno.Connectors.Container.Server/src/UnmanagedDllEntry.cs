/*
 * Reference-counts one native DLL so several users can share it. The first LoadLibrary call loads
 * the file through UnmanagedDllManager, and later calls only count. FreeLibrary unloads the file
 * when the count returns to zero. One lock guards both the counter and the load and unload calls,
 * so they never interleave for the same entry.
 */
using System;

using log4net;


namespace Fenbeno.Connectors.Container.Server
{
    public class UnmanagedDllEntry
    {
        private static readonly ILog log = LogManager.GetLogger( typeof( UnmanagedDllEntry ) );

        #region Properties

        private int useCount = 0;

        private readonly object syncRoot = new object();

        public int UseCount
        {
            get
            {
                lock( syncRoot )
                {
                    return useCount;
                }
            }
        }

        public string FileName { get; }
        #endregion Properties

        public UnmanagedDllEntry( string fileName )
        {
            this.FileName = fileName;
        }

        public void LoadLibrary()
        {
            lock( syncRoot )
            {
                log.Debug( String.Format( "Called LoadLibrary for {0} , useCount = {1}", FileName, useCount ) );

                // Going from 0 to 1 loads the DLL, and from 1 to 2 only increments. With two loads
                // then two frees, the second free reaches 0 and unloads. The count becomes 1 even
                // when LoadDll only logged a failure.
                if( useCount > 0 )
                {
                    ++useCount;

                    return;
                }

                UnmanagedDllManager.LoadDll( FileName );

                useCount = 1;
            }
        }

        public void FreeLibrary()
        {
            lock( syncRoot )
            {
                --useCount;

                log.Debug( String.Format( "Called FreeLibrary for {0} , useCount = {1}", FileName, useCount ) );

                if( useCount != 0 )
                {
                    return;
                }

                UnmanagedDllManager.UnloadImportedDll( FileName );
            }
        }
    }
}
