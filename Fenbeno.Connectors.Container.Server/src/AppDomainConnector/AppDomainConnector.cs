/*
 * Discovers connector plugins by finding .dll files, filtering out native ones by reading their PE
 * headers, and loading each managed assembly to ask its first concrete
 * IConnectorDescriptorProvider for a ConnectorDescriptor. Load and reflection failures in
 * GetDescriptor are recorded in Errors, and that file is left out of the results rather than
 * throwing. A folder marked with a _rest.tag file also receives the REST connector DLL from the
 * server's Rest folder when its own copy is missing or older, and that copy is described the same
 * way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Fenbeno.Connectors.Base;

namespace Fenbeno.Connectors.Container.Server.AppDomainConnector
{
    /// <summary>
    /// Marked Serializable so instances can be returned by value from FolderScan, which derives
    /// from MarshalByRefObject.
    /// </summary>
    [Serializable]
    public class Descriptor
    {
        public string AssemblyPath { get; set; }
        public string AssemblyName { get; set; }
        public ConnectorDescriptor ConnectorDescriptor { get; set; }
        public List<string> UnmanagedDllList{ get; set; }
    }

    public class FolderScan : MarshalByRefObject, IDisposable
    {
        private const string restDllName = "Fenbeno.Connectors.RestConnector.dll";
        /// <summary>
        /// These static fields are computed when the type is initialized, so ServerContext.Current
        /// must already be available the first time FolderScan is used.
        /// </summary>
        private static readonly string restFolder = Path.Combine(ServerContext.Current.RootFolder, "Rest");
        private static readonly string srcFileName = Path.Combine(restFolder, restDllName);

        private Descriptor GetDescriptor(string assemblyFileName)
        {
            try
            {
                var assemblyName = AssemblyName.GetAssemblyName(assemblyFileName);

                // Only the first concrete provider type found is used, and an assembly with no
                // such type yields null. The interface is matched by its full name.
                return Assembly.Load(assemblyName)
                    .GetTypes()
                        .Where(type => type.GetInterface(typeof(IConnectorDescriptorProvider).FullName) != null && type.IsClass && !type.IsAbstract)
                        .Select(type => new Descriptor
                        {
                            AssemblyName = assemblyName.FullName,
                            AssemblyPath = assemblyFileName,
                            ConnectorDescriptor = (Activator.CreateInstance(type) as IConnectorDescriptorProvider).GetConnectorDescriptor()
                            
                        }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Errors is created on the first failure, and each exception instance is its own
                // key.
                Errors = Errors ?? new Dictionary<Exception, IList<string>>();

                var errorInfo = new List<string>
                {
                    string.Format("Could not load assembly {0}", assemblyFileName),
                    string.Format("Error detail: {0}", ex.Message)
                };

                Errors.Add(ex, errorInfo);

                return null;
            }
        }

        public IDictionary<Exception, IList<string>> Errors { get; set; }

        /// <summary>
        /// scanDeapth selects whether subfolders are searched. Exceptions from IsManagedAssembly
        /// are not caught and propagate to the caller.
        /// </summary>
        public IList<Descriptor> ScanFolder(string pluginFolderPath, SearchOption scanDeapth)
        {
            var dlls = Directory.EnumerateFiles(pluginFolderPath, "*.dll", scanDeapth);
            var list = new List<string>();
            list.AddRange(dlls);
            var result = list.Where(IsManagedAssembly).Select(GetDescriptor).Where(descriptor => descriptor != null);

            // ToArray forces the lazy query to run here, so each file is checked and loaded
            // exactly once.
            return result.ToArray();
        }

        public List<string> ScanFolderForUnmanagedDlls(string pluginFolderPath)
        {
            // Only the top folder is searched. Files that are too small or fail any PE check count
            // as unmanaged.
            var dlls = Directory.GetFiles(pluginFolderPath, "*.dll");

            return dlls.Where(dll => !IsManagedAssembly(dll)).ToList();
        }

        public Descriptor ScanFile(string fileName)
        {
            if (!IsManagedAssembly(fileName))
            {
                return null;
            }
            return GetDescriptor(fileName);
        }

        static bool IsManagedAssembly(string fileName)
        {
            using (Stream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            using (BinaryReader binaryReader = new BinaryReader(fileStream))
            {
                // A file shorter than 64 bytes cannot hold the 4-byte PE header pointer at offset
                // 0x3C.
                if (fileStream.Length < 64)
                {
                    return false;
                }

                //PE Header starts @ 0x3C (60). Its a 4 byte header.
                fileStream.Position = 0x3C;
                uint peHeaderPointer = binaryReader.ReadUInt32();
                // A zero pointer is replaced with 0x80 rather than rejecting the file.
                if (peHeaderPointer == 0)
                {
                    peHeaderPointer = 0x80;
                }

                // Ensure there is at least enough room for the following structures:
                     //24 byte PE Signature & Header
                     //28 byte Standard Fields         (24 bytes for PE32+)
                     //68 byte NT Fields               (88 bytes for PE32+)
                     //128 byte Data Dictionary Table
                if (peHeaderPointer > fileStream.Length - 256)
                {
                    return false;
                }
              
                // Check the PE signature. Should equal 'PE\0\0'.
                fileStream.Position = peHeaderPointer;
                uint peHeaderSignature = binaryReader.ReadUInt32();
                if (peHeaderSignature != 0x00004550)
                {
                    return false;
                }

                // skip over the PEHeader fields
                fileStream.Position += 20;
                // The position is now 24 bytes past the pointer, after the 4-byte signature and
                // the 20-byte COFF header, which is where the optional header magic is read. With
                // a pointer of 0x80, the magic is read at 0x98.
                const ushort PE32 = 0x10b;
                const ushort PE32Plus = 0x20b;
                ushort peFormat = binaryReader.ReadUInt16();
                if (peFormat != PE32 && peFormat != PE32Plus)
                {
                    return false;
                }

                // Read the 15th Data Dictionary RVA field which contains the CLI header RVA.
                // When this is zero, its a NATIVE image.
                ushort dataDictionaryStart = (ushort)(peHeaderPointer + (peFormat == PE32 ? 232 : 248));
                // The 15th data directory entry is index 14. For PE32, that is 24 header bytes,
                // plus 96 optional-header bytes, plus 14 times 8, giving 232. For PE32+, it is 24
                // + 112 + 112, giving 248. With a pointer of 128 and PE32, the RVA is read at 360.
                fileStream.Position = dataDictionaryStart;
                uint cliHeaderRva = binaryReader.ReadUInt32();
                if (cliHeaderRva == 0)
                {
                    return false;
                }

                return true;
            }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The method returns null when the tag file is absent. Otherwise it returns the descriptor
        /// of the DLL inside the plugin folder.
        /// </summary>
        internal Descriptor ScanFolderForRest(string pluginFolderPath)
        {
            var tagFile = Path.Combine(pluginFolderPath, "_rest.tag");
            var dest = Path.Combine(pluginFolderPath, restDllName);

            // check if TAG file exists
            if (!File.Exists(tagFile))
            {
                return null;
            }

            // A copy is made unless the destination exists with a file version equal to or newer
            // than the source.
            bool copy = true;

            if (File.Exists(dest))
            {
                // Check version of the REST driver first.
                FileVersionInfo destFvi = FileVersionInfo.GetVersionInfo(dest);
                Version srcVer = new Version(FileVersionInfo.GetVersionInfo(srcFileName).FileVersion);
                Version destVer = new Version(destFvi.FileVersion);
                if (srcVer <= destVer)
                {
                    // assembly is up to date - no copy needed
                    copy = false;
                }
            }

            // Copy the assembly to the plugin folder
            if (copy)
            {
                // The true argument overwrites an older copy that is already in the folder.
                File.Copy(srcFileName, dest, true);
            }

            // The managed-assembly check is skipped here, and load failures still go to Errors.
            return GetDescriptor(dest);
        }
    }
}
