/*
 * Keeps a registry of connector generators keyed by the lower-cased provider name, and installs,
 * updates and removes connector plugins on disk under the plugin folder. Init may start service
 * discovery, whose removal callback leads back into RemoveConnector, and then has the subclass
 * scan the plugin folder and its child folders. AddConnector copies a package into a per-provider
 * folder and asks the subclass to load it. UpdateConnector wraps that in a backup, remove and
 * restore-on-failure cycle. Every public operation that changes state takes the same syncRoot
 * lock, and C# lock is re-entrant, so the composite operations can call the others while they
 * already hold it.
 */
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Container.Server.HttpServer;
using Prism.ETL.Discovery;
using Prism.ETL.Shared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fenbeno.Connectors.Container.Server.AppDomainConnector;

namespace Fenbeno.Connectors.Container.Server
{
    /// <summary>
    /// Subclasses supply folder scanning and loading through the abstract Do* members and
    /// ProcessNewConnector, and this class runs those calls under one lock.
    /// </summary>
    public abstract class DataConnectorFactoryBase : IDisposable
    {
        #region members
        

		/// <summary>
		/// Maps lower-cased provider names to their entries. The dictionary is concurrent, but most
		/// reads and writes here also take syncRoot, so multi-step sequences such as
		/// exists-then-copy-then-register stay consistent.
		/// </summary>
		protected readonly ConcurrentDictionary<string, ConnectorEntry> GeneratorFuncDictionary
            = new ConcurrentDictionary<string, ConnectorEntry>();

        /// <summary>
        /// Shared by all locking operations. The nested calls made while it is held rely on Monitor
        /// re-entrancy: UpdateConnector calls into AddConnector, RemoveConnector and
        /// BackupConnector.
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// Stays null when IsTesting is true. That makes BuildServiceData a no-op and makes the
        /// discovery step in RemoveConnector count as success.
        /// </summary>
        private DiscoveryManager discoveryManager;

        internal IOAuth2ConnectorManager OAuth2Manager { get; set; }

        #endregion members

        protected readonly string PluginFolder;
        protected readonly string AbsolutePluginFolder;
        protected readonly string AppPath;
        protected readonly SearchOption SearchOption;

        /// <summary>
        /// Name of the backup folder, which is created beside the plugin folder, not inside it.
        /// </summary>
        private const string backupName = "Backup";
        protected readonly bool IsTesting;

        protected abstract void DoProcessRemovedFiles(string fileName);
        protected abstract void DoProcessFolder(string folder = null);
        protected abstract void CleanPluginFolder();

        protected abstract void DoProcessChildFolders();
        protected abstract void ProcessNewConnector(string providerType, string connectorFileName);

        protected DataConnectorFactoryBase(string appBase, string pluginFolder, SearchOption scanDeapth, bool isTesting)
        {
            Log.Debug($"Factory Constructor: {appBase}, {pluginFolder}, {scanDeapth}");
            PluginFolder = pluginFolder;
            AppPath = appBase;
            // Path.Combine returns pluginFolder unchanged when it is already rooted, so an
            // absolute plugin folder ignores appBase. For example, "C:\app" and "plugins" give
            // "C:\app\plugins".
            AbsolutePluginFolder = Path.Combine(appBase, pluginFolder);
            SearchOption = scanDeapth;
            IsTesting = isTesting;
		}

        #region public members

        public void Init(string zkConnectionString, string zkPath)
        {
            Log.Debug($"Init: {zkConnectionString}, {zkPath}");
            if (!IsTesting)
            {
                // When discovery reports that a service is gone, the service name is used as a
                // provider name and that connector is removed, including its folder.
                this.discoveryManager = new DiscoveryManager(zkConnectionString, zkPath, serviceName => RemoveConnector(serviceName));
            }

            // discoveryManager is assigned before the scans run, so anything the subclass does
            // with discovery during them can already use it.
            ProcessNewFiles();

            ProcessChildFolders();

		}

        /// <summary>
        /// GetOrAdd keeps an existing entry, so registering the same provider twice, in any letter
        /// case, leaves the first generator in place. New entries here carry version 0.1.
        /// </summary>
        internal void Add(string provider, Func<DataConnectorWrapper> func)
        {
            lock (syncRoot)
            {
                var key = provider.ToLowerInvariant();
                GeneratorFuncDictionary.GetOrAdd(key, s => new ConnectorEntry(new ConnectorAssemblyInfo()
                {
                    Version = new Version(0,1),
                    Provider = provider
                }, func));
            }
        }


        /// <summary>
        /// Drops only the dictionary entry. File deletion, discovery removal and OAuth2 cleanup are
        /// handled by RemoveConnector.
        /// </summary>
        private bool Remove(string provider)
        {
            lock (this.syncRoot)
            {
                var key = provider.ToLowerInvariant();
                ConnectorEntry f;
                return this.GeneratorFuncDictionary.TryRemove(key, out f);
            }
        }

        /// <summary>
        /// Looks up the generator case-insensitively and invokes it inside the lock, so a connector
        /// cannot be removed while it is being created.
        /// </summary>
        public DataConnectorWrapper CreateConnector(string provider)
        {
            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace(provider, "provider");
            var providerLower = provider.ToLowerInvariant();
            lock (syncRoot)
            {

                if (this.GeneratorFuncDictionary.TryGetValue(providerLower,
                    out ConnectorEntry entry))
                {
                    try
                    {
                        return entry.ConnectorGenerator.Invoke();
                    }
                    catch (Exception ex)
                    {
                        // Walks down to the innermost exception, so the message passed to the
                        // caller names the root cause rather than a wrapper.
                        while (ex.InnerException != null)
                        {
                            ex = ex.InnerException;
                        }

                        Log.Warn($"CreateConnector:: Error - {ex.Message}");
                        Log.Warn($"CreateConnector:: Details - {ex.StackTrace}");

                        throw new InvalidRequestException {
                            Why = ex.Message
                        };
                    }
                }
            }

            // Reached only when no entry exists for the provider. Generator failures leave
            // earlier, through the InvalidRequestException.
            Log.Warn($"CreateConnector:: Connector of type {provider} is not supported");
            throw new NotSupportedException($"Connector of type {provider} is not supported ");
        }

        /// <summary>
        /// Uses the same generator, checks and error handling as CreateConnector, including the
        /// same log prefix, so a metadata reader is built exactly like a connector.
        /// </summary>
        public DataConnectorWrapper CreateMetadataReader(string provider)
        {
            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace(provider, "provider");
            var providerLower = provider.ToLowerInvariant();

            lock (syncRoot)
            {
                if (this.GeneratorFuncDictionary.TryGetValue(providerLower, out ConnectorEntry entry))
                {
                    try
                    {
                        return entry.ConnectorGenerator.Invoke();
                    }
                    catch (Exception ex)
                    {
                        while (ex.InnerException != null)
                        {
                            ex = ex.InnerException;
                        }

                        Log.Warn($"CreateConnector:: Error - {ex.Message}");
                        Log.Warn($"CreateConnector:: Details - {ex.StackTrace}");

                        throw new InvalidRequestException
                        {
                            Why = ex.Message
                        };
                    }
                }
            }
            Log.Warn($"Connector of type {provider} is not supported");
            throw new NotSupportedException($"Connector of type {provider} is not supported ");
        }

        /// <summary>
        /// Returns the stored entry itself, not a copy. Unknown providers throw
        /// NotSupportedException, as in CreateConnector.
        /// </summary>
        public ConnectorEntry GetConnectorInfo(string provider)
        {
            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace(provider, "provider");
            var providerLower = provider.ToLowerInvariant();

            lock (syncRoot)
            {
                if (GeneratorFuncDictionary.TryGetValue(providerLower, out ConnectorEntry entry))
                {
                    return entry;
                }
            }
            Log.Warn($"Connector of type {provider} is not supported");
            throw new NotSupportedException($"Connector of type {provider} is not supported ");

        }

        /// <summary>
        /// Validation, the duplicate checks and the file copy all run before loading, and failures
        /// there throw. A failure inside ProcessNewConnector is swallowed instead: the new folder
        /// is deleted and false is returned.
        /// </summary>
        public bool AddConnector(string folderPath, PackageDescriptor package)
        {
            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace(folderPath, nameof(folderPath));
            ValidationUtils.ArgumentNotNull(package, nameof(package));
            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace(package.ProviderType, nameof(package.ProviderType));
            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace(package.ConnectorAssemblyFileName, nameof(package.ConnectorAssemblyFileName));

            Log.Info($"Adding connector for {package.ProviderType} from folder {folderPath}");

            var provider = package.ProviderType;
            var providerKey = provider.ToLowerInvariant();
            lock (syncRoot)
            {
                // The key is lower-cased, so "Sql" and "SQL" count as the same provider.
                if (this.GeneratorFuncDictionary.ContainsKey(providerKey))
                {
                    Log.Warn($"Connector for {providerKey} already exists.");
                    throw new Exception($"Connector for {providerKey} already exists.");
                }

                // Maps each absolute source path to its path relative to the new provider folder.
                // Keying by source path drops a FileList item that repeats the assembly or another
                // item.
                var listFiles = new Dictionary<string, string>();
                var absoluteAssemblyFilePath = Path.Combine(folderPath, package.ConnectorAssemblyFileName);
                if (!File.Exists(absoluteAssemblyFilePath))
                {
                    Log.Warn($"Could not find a file {absoluteAssemblyFilePath}.");
                    throw new Exception($"File {absoluteAssemblyFilePath} was not found.");
                }
                listFiles.Add(absoluteAssemblyFilePath, package.ConnectorAssemblyFileName);
                
                // Example: folderPath "/tmp/pkg", assembly "X.dll" and FileList ["lib/a.dll"] give
                // "/tmp/pkg/X.dll" → "X.dll" and "/tmp/pkg/lib/a.dll" → "lib/a.dll". Any missing
                // file aborts before anything is created.
                foreach (var relativeFilePath in package.FileList)
                {
                    var absoluteFilePath = Path.Combine(folderPath, relativeFilePath);
                    if (!File.Exists(absoluteFilePath))
                    {
                        Log.Warn($"Could not find a file {absoluteFilePath}.");
                        throw new Exception($"File {absoluteFilePath} was not found.");
                    }
                    if (!listFiles.ContainsKey(absoluteFilePath))
                    {
                        listFiles.Add(absoluteFilePath, relativeFilePath);
                    }
                }

                // The folder name keeps the provider's original casing, while the dictionary key
                // is lower-cased.
                var folderName = Path.Combine(AbsolutePluginFolder, provider);
                if (Directory.Exists(folderName))
                {
                    Log.Warn($"Directory {folderName} already exists.");
                    throw new Exception($"Directory {folderName} already exists.");
                }

                Directory.CreateDirectory(folderName);

                // move files
                foreach (var fileInfo in listFiles)
                {
                    var fileToMove = fileInfo.Key;
                    var targetFile = fileInfo.Value;

                    var destinationFile = Path.Combine(folderName, targetFile);
                    // Creates intermediate folders for relative paths that include subdirectories,
                    // such as "lib/a.dll".
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationFile));
                    
                    File.Copy(fileToMove, destinationFile, overwrite:true);
                }


                try
                {
                    // The subclass loads the assembly from the new folder, and true is returned as
                    // soon as that call does not throw.
                    ProcessNewConnector(provider, package.ConnectorAssemblyFileName);

                    return true;
                }
                catch
                {

                    //remove failed connector
                    try
                    {
                        Log.Debug($"AddConnector - removing failed connector folder {folderName}");
                        if (Directory.Exists(folderName))
                        {
                            var di = new DirectoryInfo(folderName);
                            di.Delete(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Cleanup errors are only logged, so the caller still gets false rather
                        // than an exception.
                        Log.Debug($"AddConnector {ex.Message}");
                    }

                }


                return false;

            }

        }

        /// <summary>
        /// Replaces an installed connector by backing it up, removing it and adding the new
        /// package. On success the backup is deleted. On failure, whether a false result or an
        /// exception, the backup is moved back to its old folder and reloaded before the result or
        /// exception reaches the caller.
        /// </summary>
        public bool UpdateConnector(string folderPath, PackageDescriptor package)
        {
            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace(folderPath, nameof(folderPath));
            ValidationUtils.ArgumentNotNull(package, nameof(package));
            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace(package.ProviderType, nameof(package.ProviderType));
            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace(package.ConnectorAssemblyFileName, nameof(package.ConnectorAssemblyFileName));

            Log.Info($"Updating connector for {package.ProviderType} from folder {folderPath}");

            // Lower-cased once, which is the key form that BackupConnector and RemoveConnector
            // look up.
            var provider = package.ProviderType.ToLowerInvariant();

            Tuple<DirectoryInfo, string> backup = null;
            var success = true;
            lock (syncRoot)
            {
                try
                {
                    // A provider that is not yet registered is simply added, with no backup to
                    // restore.
                    if (GeneratorFuncDictionary.ContainsKey(provider))
                    {
                        backup = BackupConnector(provider);

                        RemoveConnector(provider);
                    }

                    // A false result here still counts as failure, so the restore in finally also
                    // runs for a load error that AddConnector swallowed.
                    var result = AddConnector(folderPath, package);
                    success = result;
                    return result;
                }
                catch (Exception ex)
                {
                    success = false;
                    Log.Warn($"Update connector {provider} failed.");
                    Log.Warn(ex);
                    throw;
                }
                finally
                {
                    // backup is null when nothing was installed or the connector could not be
                    // backed up, so both branches tolerate null.
                    if (success)
                    {
                        backup?.Item1?.Delete(recursive: true);
                    }
                    else if (backup?.Item2 != null)
                    {
                        Log.Debug($"UpdateConnector - restoring old connector: moving {backup.Item1} to {backup.Item2}");
                        // Item2 is the original connector folder path. Moving the copy back there
                        // and passing its folder name to DoProcessFolder reloads the previous
                        // version.
                        backup.Item1?.MoveTo(backup.Item2);
                        
                        if (Directory.Exists(backup.Item2))
                        {
                            var di = new DirectoryInfo(backup.Item2);
                            DoProcessFolder(di.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies a provider's folder to "&lt;parent of plugin folder&gt;/Backup/&lt;key&gt;" and
        /// returns the copy together with the original folder path. Returns null when the provider
        /// is unknown or its assembly is not in a direct subfolder of the plugin folder, which
        /// matches the folders RemoveConnector deletes whole.
        /// </summary>
        private Tuple<DirectoryInfo, string> BackupConnector(string key)
        {

            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace(key, nameof(key));

            Log.Debug($"Copying {key} connector");

            lock (syncRoot)
            {
                key = key.ToLowerInvariant();
                if (!GeneratorFuncDictionary.TryGetValue(key, out var connectorEntry))
                {
                    return null ;
                }

                var connectorFolder = Path.GetDirectoryName(connectorEntry.ConnectorAssemblyInfo.AssemblyFileName);

                if (AbsolutePluginFolder.Equals(connectorFolder, StringComparison.InvariantCultureIgnoreCase))
                {
                    return null;
                }

                // Example: with plugin folder "/app/plugins" and assembly
                // "/app/plugins/foo/Foo.dll", connectorFolder is "/app/plugins/foo" and its parent
                // matches, so the backup goes to "/app/Backup/foo".
                var pluginFolderParent = Directory.GetParent(connectorFolder);

                if (!AbsolutePluginFolder.Equals(pluginFolderParent.FullName,
                    StringComparison.InvariantCultureIgnoreCase))
                {
                    return null;
                }


                var outerParent = Directory.GetParent(AbsolutePluginFolder);

                if (outerParent == null || !outerParent.Exists)
                {
                    return null;
                }

                // Reuses an existing Backup folder of any letter case, and creates one otherwise.
                var backupFolder = outerParent.EnumerateDirectories()
                                          .FirstOrDefault(d => backupName.Equals(d.Name, StringComparison.InvariantCultureIgnoreCase)) ??
                                      outerParent.CreateSubdirectory(backupName);

                var oldConnector = backupFolder.EnumerateDirectories().FirstOrDefault(d => key.Equals(d.Name, StringComparison.InvariantCultureIgnoreCase));
                // A stale backup of the same provider is deleted first, so the copies below never
                // collide with old files.
                oldConnector?.Delete(true);

                var backupTemp = backupFolder.CreateSubdirectory(key);

                var cFolder = new DirectoryInfo(connectorFolder);

                // The files of subfolders are copied too, each to the same relative path.
                foreach (var file in cFolder.GetFiles("*", SearchOption.AllDirectories))
                {
                    // Strips the connector folder prefix plus its separator, so
                    // "/app/plugins/foo/sub/x.dll" becomes "sub/x.dll" under the backup folder.
                    var target = Path.Combine(backupTemp.FullName, file.FullName.Substring(cFolder.FullName.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file.FullName, target);
                }

                return Tuple.Create(backupTemp,connectorFolder);
            }

        }

        /// <summary>
        /// Unregisters the connector whose registered folder name matches, but only once that
        /// folder is gone from disk. Returns false while the folder still exists or when no entry
        /// matches.
        /// </summary>
        public bool RemoveConnectorFolder(string folder)
        {
            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace(folder, nameof(folder));

            Log.Debug($"Removing connector folder {folder}");

            lock (syncRoot)
            {
                var absFolder = Path.Combine(AbsolutePluginFolder, folder);
                if (Directory.Exists(absFolder))
                {
                    Log.Info($"Directory {absFolder} still exists.");
                    return false;
                }

                var connectorEntry = FindConnectoEntryByFolderName(folder);

                if (connectorEntry != null)
                {
                    return RemoveConnector(connectorEntry.ConnectorAssemblyInfo.Provider);
                }
                
                Log.Debug($"There is no register connector in the {folder}");
                return false;
            }
        }

        private ConnectorEntry FindConnectoEntryByFolderName(string folder)
        {
            // A null folder matches entries whose Folder is null. Otherwise the comparison is
            // ordinal and ignores case.
            return GeneratorFuncDictionary.Values.FirstOrDefault(ce => folder?.Equals(ce.ConnectorAssemblyInfo.Folder, StringComparison.OrdinalIgnoreCase) ?? ce.ConnectorAssemblyInfo.Folder == null);

        }

        /// <summary>
        /// Deletes the connector's files, then its entry, discovery instance and OAuth2 config, and
        /// finally lets the subclass tidy the plugin folder. Returns false if the provider is
        /// unknown or if removing the entry or the discovery instance failed.
        /// </summary>
        public bool RemoveConnector(string provider)
        {
            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace(provider, "provider");

            Log.Debug($"Removing connector for {provider}");

            lock (syncRoot)
            {
                var key = provider.ToLowerInvariant();
                if (!GeneratorFuncDictionary.TryGetValue(key, out var connectorEntry))
                {
                    return false;
                }

                var assemblyFileName = connectorEntry.ConnectorAssemblyInfo.AssemblyFileName;
                var connectorFolder = Path.GetDirectoryName(assemblyFileName);
                // Deletion depends on where the assembly sits. In a direct subfolder of the plugin
                // folder, that whole subfolder is deleted and errors are ignored. Deeper down, no
                // files are deleted. Directly in the plugin folder, only the file is deleted.
                if (!AbsolutePluginFolder.Equals(connectorFolder, StringComparison.InvariantCultureIgnoreCase))
                {
                    var parentOfConnectorFolder = Directory.GetParent(connectorFolder);

                    if (AbsolutePluginFolder.Equals(parentOfConnectorFolder.FullName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        var di = new DirectoryInfo(connectorFolder);
                        if (di.Exists)
                        {
                            try
                            {
                                di.Delete(true);
                            }
                            catch
                            {
                               // ignored
                            }
                        }
                    }
                }
                else
                {
                    File.Delete(Path.Combine(connectorFolder, assemblyFileName));
                }

                var res = Remove(provider);

                // The && short-circuits, so discovery is contacted only when the entry was
                // actually removed. Without a discovery manager this step counts as success.
                res = res && (discoveryManager?.RemoveServiceInstance(provider) ?? true);

                // Runs even when earlier steps failed, so unmanaged libraries registered for the
                // key are released regardless.
                UnmanagedDllManager.Instance.Unregister(key);

                if (res)
                {
                    // OAuth2 settings are kept unless the entry and discovery removal both
                    // succeeded.
                    RemoveOAuth2Config(provider);
                }

                // Called on every path past the lookup, including failures.
                CleanPluginFolder();

                return res;
            }
        }

        private void RemoveOAuth2Config(string provider)
        {
            if (!IsTesting)
            {
                this.OAuth2Manager?.RemoveConnector(provider);
            }
        }

        /// <summary>
        /// These wrappers only add the lock, so subclass scans never interleave with adds, updates
        /// or removals.
        /// </summary>
        public void ProcessRemovedFiles(string fileName)
        {
            lock (syncRoot)
            {
                DoProcessRemovedFiles(fileName);
            }
        }

        public void ProcessNewFiles()
        {
            lock (syncRoot)
            {
                DoProcessFolder();
            }
        }

        public void ProcessFolder(string folder)
        {
            lock (syncRoot)
            {
                DoProcessFolder(folder);
            }
        }

        private void ProcessChildFolders()
        {
            lock(syncRoot)
            {
                DoProcessChildFolders();
            }
        }

        #endregion public members


        /// <summary>
        /// Announces a loaded connector to discovery, and is a no-op in testing. Instance
        /// parameters start from the server settings, and the descriptor's InstanceDescription then
        /// overrides any matching keys.
        /// </summary>
        protected void BuildServiceData(ConnectorDescriptor descriptor)
        {


            if (discoveryManager == null) return;

            var instanceData = new Dictionary<string, object>
            {
                ["Provider"] = descriptor.Provider,
                ["Port"] = Settings.Port,
                ["Transport"] = Settings.Transport,
                ["Protocol"] = Settings.Protocol,
                ["Platform"] = Settings.BinarySerialization,
                ["DataBlockManagement"] = Settings.DataBlockManagement,
            };

            if (descriptor.InstanceDescription != null)
            {
                foreach (var kv in descriptor.InstanceDescription)
                {
                    instanceData[kv.Key] = kv.Value;
                }
            }

            // The descriptor's dictionary is copied, so setting Name and Category leaves it
            // unchanged. Those two values always override same-named entries.
            var descr = descriptor.ServiceDescription;
            var serviceDescription = descr != null
                ? new Dictionary<string, string>(descr)
                : new Dictionary<string, string>();

            serviceDescription["Name"] = descriptor.DisplayName;
            serviceDescription["Category"] = descriptor.Category;

            var service = new ServiceInstanceData
            {
                ServiceName = descriptor.Provider,
                ServiceDescription = serviceDescription,
                InstanceParameters = instanceData
            };

            discoveryManager.CreateInstance(service);

        }


        /// <summary>
        /// Unlike the other operations that touch the dictionary, this does not take syncRoot.
        /// </summary>
        public void CleanServiceData()
        {
            discoveryManager?.CleanUp();
            GeneratorFuncDictionary.Clear();
        }

        internal ThriftServer ThriftServer { get; set; }
        /// <summary>
        /// Returns a snapshot copy, so callers can iterate without the lock and do not see later
        /// changes.
        /// </summary>
        internal IDictionary<string, ConnectorEntry> GetDictionary()
        {
            lock (syncRoot)
            {
                return new Dictionary<string, ConnectorEntry>(this.GeneratorFuncDictionary);
            }
        }

        protected static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(DataConnectorFactoryBase).FullName);

        public abstract void Dispose();
    }
}
