/*
 * Loads and unloads native DLLs through kernel32 and keeps, per provider name, a list of
 * reference-counted UnmanagedDllEntry objects. A provider's DLL list is registered once.
 * LoadUnmanagedDlls and FreeUnmanagedDlls then walk that list, and each entry decides whether to
 * call the static LoadDll or UnloadImportedDll. The static helpers report failures only through
 * debug logging, never by exception or return value. Provider and file names are lower-cased, so
 * lookups ignore case.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

using log4net;


namespace Fenbeno.Connectors.Container.Server
{
    public class UnmanagedDllManager
    {
        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern IntPtr LoadLibrary( string libraryName );

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern bool FreeLibrary( IntPtr hModule );

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern IntPtr GetProcAddress( IntPtr hModule, String procName );

        [DllImport( "kernel32.dll", SetLastError = true )]
        private static extern IntPtr GetModuleHandle( string lpModuleName );

        private static readonly ILog log = LogManager.GetLogger( typeof( UnmanagedDllManager ) );

        /// <summary>
        /// The private constructor makes this the only instance, created when the type is first
        /// used.
        /// </summary>
        public static readonly UnmanagedDllManager Instance = new UnmanagedDllManager();

        public static void LoadDll( string dllPath )
        {
            // On failure the Win32 error is logged and the method returns normally, so the caller
            // is not told the DLL is missing.
            if( LoadLibrary( dllPath ) == IntPtr.Zero )
            {
                int errorCode = Marshal.GetLastWin32Error();
                // The parameterless Win32Exception reads the last Win32 error, so its Message
                // describes the same code logged beside it.
                var errorMessage = new Win32Exception().Message;

                log.Debug( String.Format( "LoadDll - could not find : {0}, Windows Error = {1} , Message = {2} ", dllPath, errorCode, errorMessage ) );

                return;
            }

            log.Debug( string.Format( "LoadDll :{0} loaded ..", dllPath ) );
        }



        public static void UnloadImportedDll( string dllPath )
        {
            // GetModuleHandle finds the module only if it is already loaded in this process, and
            // it does not add a reference.
            IntPtr hModule = GetModuleHandle( dllPath );

            if( hModule == IntPtr.Zero )
            {
                int errorCode = Marshal.GetLastWin32Error();
                var errorMessage = new Win32Exception().Message;

                log.Debug( String.Format( "UnloadImpoterDll - could not find : {0}, Windows Error = {1} , Message = {2} ", dllPath, errorCode, errorMessage ) );

                return;
            }

            //one should free the lib that was loaded in the connectorContainer
            if( !FreeLibrary( hModule ) )
            {
                int errorCode = Marshal.GetLastWin32Error();
                var errorMessage = new Win32Exception().Message;

                log.Debug( String.Format( "UnloadImpoterDll - could not free library: {0}, Windows Error = {1} , Message = {2} ", dllPath, errorCode, errorMessage ) );

                return;
            }

            // After the first successful free, up to 200 more FreeLibrary calls run until one
            // fails, pulling down a reference count raised by repeated loads. For example, a count
            // of 3 is cleared by the first call plus two loop calls, and the next call fails and
            // ends the loop.
            for( int i = 0; i < 200; i++ )
            {
                if( !FreeLibrary( hModule ) )
                {
                    break;
                }
            }

            log.Debug( String.Format( "dll {0} unloaded ...", dllPath ) );
        }


        /// <summary>
        /// Finds a loaded module by file name among the process's modules, ignoring case, and frees
        /// it by base address, which serves as its module handle. It then frees up to ten more
        /// times until a call fails. Returns silently when no module matches.
        /// </summary>
        public static void UnloadModule( string moduleName )
        {
            int module = 0;

            ProcessModuleCollection collection = Process.GetCurrentProcess().Modules;

            for( module = 0; module < collection.Count; module++ )
            {
                if( collection[ module ].ModuleName.Equals( moduleName, StringComparison.InvariantCultureIgnoreCase ) )
                {
                    FreeLibrary( collection[ module ].BaseAddress );

                    for( int i = 0; i < 10; i++ )
                    {
                        if( !FreeLibrary( collection[ module ].BaseAddress ) )
                        {
                            return;
                        }
                    }

                    return;
                }
            }
        }

        #region Fields

        /// <summary>
        /// Keyed by lower-cased provider name. Each list is built once in Register and is not
        /// modified afterwards by this class.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<UnmanagedDllEntry>> unmanagedDllDict =
            new ConcurrentDictionary<string, List<UnmanagedDllEntry>>();

        #endregion Fields

        #region C'tor

        private UnmanagedDllManager()
        {
        }

        #endregion C'tor

        public void Register( string provider, List<string> dllList )
        {
            if( dllList == null )
            {
                return;
            }

            string key = provider.ToLowerInvariant();

            // TryAdd keeps the first list for a provider, so a second Register under the same name
            // is ignored, though it is still logged. A null list returns before anything is
            // logged.
            unmanagedDllDict.TryAdd( key, dllList.Select( m => new UnmanagedDllEntry( m.ToLowerInvariant() ) ).ToList() );

            log.Debug( String.Format( "Registered unmanaged dlls for {0} provider", provider ) );
        }


        public void Unregister( string provider )
        {
            string key = provider.ToLowerInvariant();

            if( !unmanagedDllDict.ContainsKey( key ) )
            {
                return;
            }

            UnloadImportedDll( key );

            // Removing the list drops the entries along with their use counts, so a later Register
            // starts again from zero.
            unmanagedDllDict.TryRemove( key, out List<UnmanagedDllEntry> dummy );

            log.Debug( String.Format( "Unregistered unmanaged dlls for {0} provider", provider ) );
        }


        public void LoadUnmanagedDlls( string provider )
        {
            if( unmanagedDllDict.TryGetValue( provider.ToLowerInvariant(), out List<UnmanagedDllEntry> value ) )
            {
                // Entries are loaded in list order, and FreeUnmanagedDlls frees them in the same
                // order. An unknown provider does nothing.
                value.ForEach( entry => { entry.LoadLibrary(); } );
            }
        }


        public void FreeUnmanagedDlls( string provider )
        {
            if( unmanagedDllDict.TryGetValue( provider.ToLowerInvariant(), out List<UnmanagedDllEntry> value ) )
            {
                value.ForEach( entry => { entry.FreeLibrary(); } );
            }
        }
    }
}
