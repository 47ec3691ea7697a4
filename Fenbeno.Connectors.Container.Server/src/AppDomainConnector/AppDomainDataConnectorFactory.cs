using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Container.Server.AppDomainConnector.Exceptions;
using Nancy.Hosting.Self;
using Fenbeno.Connectors.Container.Server.HttpServer;

namespace Fenbeno.Connectors.Container.Server.AppDomainConnector
{
    /// <summary>
    /// Loads connector plugins through throwaway AppDomains and keeps a registry keyed by the
    /// lower-cased provider name, so lookups ignore case.
    /// </summary>
    public class AppDomainDataConnectorFactory : DataConnectorFactoryBase
    {
        private const string registryAppDomainName =
            "Fenbeno.Connectors.Container.Server.AppDomainConnector.AppDomainDataConnectorFactory";

        /// <summary>
        /// Used outside tests: the folder, the scan depth and the testing flag come from settings,
        /// and the start callbacks decide how the web host and the database are launched.
        /// </summary>
        public AppDomainDataConnectorFactory(bool forTesting = false, Action<NancyHost> startNancy = null, Action<MongodbWrapper> startMongo = null) : this(ServerContext.Current.RootFolder, Settings.ConnectorsFolder, Settings.ScanSubFolders ? SearchOption.AllDirectories: SearchOption.TopDirectoryOnly, forTesting)
        {
            this.startNancy = startNancy;
            this.startMongo = startMongo;
        }

        /// <summary>
        /// Leaves both start callbacks null, so the web host and the database are not started on
        /// this path.
        /// </summary>
        public AppDomainDataConnectorFactory(string appBase, string pluginFolderPath, SearchOption scanDeapth, bool isTesting = true)
            : base(appBase, pluginFolderPath, scanDeapth, isTesting)
        {
            isForTesting = isTesting;
        }

        private readonly Action<NancyHost> startNancy;
        private readonly Action<MongodbWrapper> startMongo;
        private NancyHost host;
        private MongodbWrapper mongodb;
        private readonly bool isForTesting;

        public override void Dispose()
        {
            // Only drops the reference; the web host and the database started here are not
            // stopped.
            if (ThriftServer == null) return;
            ThriftServer = null;
        }

        protected override void DoProcessRemovedFiles(string fileName)
        {
            Log.Debug($"ProcessRemovedFiles {fileName}");

            // if no file name was found
            if (string.IsNullOrWhiteSpace(fileName)) return;

            // check if file exists again because at this point it may have been restored
            if (File.Exists(fileName))
            {
                Log.Debug($"ProcessRemovedFiles skipped removing {fileName}.");
                return;
            }

            // Matches the full assembly path without regard to case; a file that no registered
            // connector owns is ignored.
            var entry = GeneratorFuncDictionary.Values.FirstOrDefault(t => fileName.Equals(t.ConnectorAssemblyInfo.AssemblyFileName, StringComparison.InvariantCultureIgnoreCase));
            if (entry == null) return;
            RemoveConnector(entry.ConnectorAssemblyInfo.Provider);
            CleanPluginFolder();
        }

        protected override void ProcessNewConnector(string providerType, string connectorFileName)
        {
            // get the descriptor of the connector in the provider directory
            var descriptor = GetDescriptor(providerType, connectorFileName);
            string provider;

            // A missing descriptor, a wrong API version or a wrong provider name all throw, so the
            // caller sees the failure instead of a half-registered connector.
            if (descriptor == null)
            {
                string message = $"Could not find connector {connectorFileName} for provider {providerType}";
                Log.Warn(message);
                throw new Exception(message);
            }

            var connectorDescriptor = descriptor.ConnectorDescriptor;
            provider = connectorDescriptor.Provider;

            if (!ApiVersionManager.IsSupported(connectorDescriptor))
            {
                var message = $"Version mismatch. Connector api version [{ApiVersionManager.ConnectorApiVersion(connectorDescriptor)}] is different from supported : [{ApiVersionManager.ContainerApiVersion}]";
                Log.Warn(message);
                throw new Exception(message);
            }

            bool registered = false;
            try
            {
                // check if provider name matches connector re switch the case
                if (!string.Equals(provider, providerType, StringComparison.InvariantCultureIgnoreCase))
                {
                    string message = $"Wrong provider type found in connector {connectorFileName}. for provider " +
                                   Environment.NewLine +
                                   $"Expected {providerType} but found {provider}";

                    Log.Warn(message);
                    throw new Exception(message);
                }

                // Lower-cased to match the other lookups; "RestX" and "restx" count as the same
                // provider.
                string dictKey = provider.ToLowerInvariant();

                string setupFolder = Path.Combine(PluginFolder, providerType);
                // The wrapper is built lazily, so the connector assembly loads only when the first
                // instance is requested.
                Func<DataConnectorWrapper> wrapperFunctor = () => new DataConnectorWrapper(connectorDescriptor, AppPath, descriptor.AssemblyName, setupFolder);
                var entry = new ConnectorEntry(new ConnectorAssemblyInfo { Provider = provider, Version = descriptor.ConnectorDescriptor.Version, AssemblyName = descriptor.AssemblyName, AssemblyFileName = descriptor.AssemblyPath, Folder = providerType }, wrapperFunctor);
                // TryAdd fails for a provider already present, and that case throws rather than
                // replacing the existing entry.
                if (GeneratorFuncDictionary.TryAdd(dictKey, entry))
                {
                    registered = true;
                    // when adding generator for new connector, write a new token to ZK
                    Log.Debug($"ProccesNewConnector: adding {provider} to zk.");
                    BuildServiceData(connectorDescriptor);
                    HandleRestConnector(setupFolder, connectorDescriptor);
                    // delete folder in plugins if needed
                    CleanPluginFolder();
                    if (descriptor.UnmanagedDllList != null && descriptor.UnmanagedDllList.Count > 0)
                    {
                        UnmanagedDllManager.Instance.Register(dictKey, descriptor.UnmanagedDllList);
                    }
                }
                else
                {
                    string message = $"ProcessNewConnector - connector for {providerType} already present in the registry";
                    Log.Warn(message);
                    throw new Exception(message);
                }
            }
            catch (Exception ex)
            {
                // unregister
                ConnectorEntry current;
                // Removes only the entry this call added, by the expected provider type. If the found
                // name differed only in case, this is the same key that was added.
                if (registered)
                {
                    GeneratorFuncDictionary.TryRemove(providerType.ToLowerInvariant(), out current);
                }

                // Reading descriptor here is safe because a null descriptor was rejected before
                // the try block.
                Log.Warn(string.Format("ProcessNewConnector: failed to register a descriptor of type = {0}", descriptor.ConnectorDescriptor.TypeName));
                Log.Warn(string.Format("ProccesNewConnector: error message : {0}", ex.Message));
                Log.Warn(string.Format("ProccesNewConnector: stack trace : {0}", ex.StackTrace));
                // The error is rethrown after logging, so the caller still sees it.
                throw;
            }
        }

        protected override void DoProcessChildFolders()
        {
            Log.Debug("ProcessChildFolders");

            // Each subfolder is one provider; a failure in one folder (a descriptor inside
            // DoProcessFolder, its scan below) is logged and does not stop the others.
            var root = new DirectoryInfo(AbsolutePluginFolder);

            // Go through all the connectors folders
            foreach (var folder in root.GetDirectories())
            {
                try
                {
                    DoProcessFolder(folder.Name);
                }
                catch (Exception ex)
                {
                    Log.Warn($"ProcessChildFolders: failed to process folder {folder.Name} : {ex.Message}");
                }
            }

            // delete folder in plugins if needed
            CleanPluginFolder();
        }

        protected override void DoProcessFolder(string folder = null)
        {
            Log.Debug($"DoProcessFolder {folder}");

            // A null folder means descriptors lying directly in the plugin root, and
            // CleanPluginFolder then keeps the root files.
            string setupDirectory = folder != null
                ? Path.Combine(PluginFolder, folder)
                : PluginFolder;

            // go over all descriptors and extract their data to build a dictionary : <provider_type, connector_data>
            // @note we need to extract data from copies of binaries. we cannot reference classes from inside the binary
            // because it will prevent that binary from being reloaded to a new version
            // also we cannot just load the binary into our domain and then unload it to get its data
            // because unloading the domain will prevent registered connector generator from loading it
            foreach (Descriptor descriptor in GetDescriptors(folder))
            {
                string provider = descriptor.ConnectorDescriptor.Provider;
                string dictKey = provider.ToLowerInvariant();

                var connectorDescriptor = descriptor.ConnectorDescriptor;

                //@note verfy that a container's dll doesn't already contain the provider
                bool registered = false; //@note marks whether the connector was registred in or not

                try
                {
                    if (!ApiVersionManager.IsSupported(connectorDescriptor))
                    {
                        var message = $"Version mismatch. Connector api version [{ApiVersionManager.ConnectorApiVersion(connectorDescriptor)}] is different from supported : [{ApiVersionManager.ContainerApiVersion}]";
                        Log.Warn(message);
                        throw new Exception(message);
                    }

                    ConnectorEntry foundEntry;
                    // The same provider found in a different folder is a conflict. A null folder
                    // compares equal only to another null folder.
                    if (GeneratorFuncDictionary.TryGetValue(dictKey, out foundEntry))
                    {
                        if (!string.Equals(folder, foundEntry.ConnectorAssemblyInfo.Folder, StringComparison.OrdinalIgnoreCase))
                        {
                            //NOTE: if provider is found in one of the folders, but not this one. then we have a conflict
                            //and we would like this descriptor to throw exception        
                            var message = $"Connector [{provider}] already registered in {foundEntry.ConnectorAssemblyInfo.Folder} directory";
                            Log.Warn(message);
                            throw new Exception(message);
                        }
                    }

                    Func<DataConnectorWrapper> wrapperFunctor = () => new DataConnectorWrapper(connectorDescriptor, AppPath, descriptor.AssemblyName,
                        setupDirectory);

                    var newEntry = new ConnectorEntry(new ConnectorAssemblyInfo
                    {
                        Provider = provider,
                        Version = descriptor.ConnectorDescriptor.Version,
                        AssemblyName = descriptor.AssemblyName,
                        AssemblyFileName = descriptor.AssemblyPath,
                        Folder = folder
                    }, wrapperFunctor);

                    bool wasAdded = true;
                    bool versionChanged = true;
                    bool fileNameChanged = false;

                    //@note provider is suppossed to be unique in plugins folder. we just update this connector if we encounter another instance of it scanning another sub folder
                    GeneratorFuncDictionary.AddOrUpdate(dictKey, newEntry, (key, oldEntry) =>
                    {
                        wasAdded = false;
                        versionChanged = oldEntry.ConnectorAssemblyInfo.Version != newEntry.ConnectorAssemblyInfo.Version;
                        fileNameChanged =
                            !oldEntry.ConnectorAssemblyInfo.AssemblyFileName.Equals(newEntry.ConnectorAssemblyInfo.AssemblyFileName,
                                StringComparison.InvariantCultureIgnoreCase);

                        // Unmanaged DLLs are unregistered on every update and registered again
                        // below, so the list always matches the latest descriptor.
                        UnmanagedDllManager.Instance.Unregister(dictKey);

                        // Example: version 1.2 becoming 1.3 at the same path replaces the entry;
                        // the same version at the same path keeps the old one.
                        return versionChanged || fileNameChanged ? newEntry : oldEntry;
                    });

                    registered = true;
                    UnmanagedDllManager.Instance.Register(dictKey, descriptor.UnmanagedDllList);
                    BuildServiceData(connectorDescriptor);

                    // The web-API setup runs only for a provider that is new to the registry, not
                    // for updates.
                    if (wasAdded)
                    {
                        //if the connecotr was added, cretae oauth2 client if needed, write tokens in zk and start nancy if needed
                        Log.Debug($"ProcessFolder: adding {provider} to zk.");
                        HandleRestConnector(setupDirectory, connectorDescriptor);
                    }
                    else if (versionChanged || fileNameChanged)
                    {
                        Log.Debug($"ProcessFolder: updated {descriptor.AssemblyName} .");
                    }
                }
                catch (Exception ex)
                {
                    // Rollback happens only after the dictionary was touched, so a conflict with
                    // another folder leaves that folder's existing entry alone.
                    if (registered)
                    {
                        //unregister
                        ConnectorEntry current;
                        GeneratorFuncDictionary.TryRemove(dictKey, out current);
                        UnmanagedDllManager.Instance.Unregister(dictKey);
                    }
                    Log.Warn(string.Format("ProcessFolder: failed to register a descriptor of type = {0}", descriptor.ConnectorDescriptor.TypeName));
                    Log.Warn(string.Format("ProcessFolder: error message : {0}", ex.Message));
                    Log.Warn(string.Format("ProcessFolder: stack trace : {0}", ex.StackTrace));

                    // The folder of a connector that failed is deleted so the next scan does not
                    // fail on it again (the plugin root itself is kept); an error while deleting is ignored.
                    try
                    {
                        if (folder != null && Directory.Exists(setupDirectory))
                        {
                            var directory = new DirectoryInfo(setupDirectory);
                            directory.Delete(true);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Deletes only loose files in the plugin root, not subfolders, and does nothing in tests.
        /// </summary>
        protected override void CleanPluginFolder()
        {
            if (IsTesting)
            {
                return;
            }

            try
            {
                // if there is a connector descriptor directly in the plugin folder - don't delete any files
                if (GeneratorFuncDictionary.Values.FirstOrDefault(entry => entry.ConnectorAssemblyInfo.Folder == null) !=
                    null)
                {
                    return;
                }

                var root = new DirectoryInfo(AbsolutePluginFolder);

                var files = root.GetFiles();

                foreach (var file in files)
                {
                    file.Delete();
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Could not clean folder : {e.Message}");
            }
        }

        /// <summary>
        /// Scans the folder for connecto descriptors. this methods creates an isolated domain in which it loads all dlls from the 
        /// working directory, and tests their descriptors. 
        /// no information acquired from this process is supposed to be accessible after this domain is unloaded.
        /// this isolation is needed given the fact that loading a dll into a domain and then unloading it from memory is currently impossible
        /// </summary>
        /// <param name="providerFolder">folder containing the assemblies. if null scans the assemnlies directory</param>
        /// <returns></returns>
        private IList<Descriptor> GetDescriptors(string providerFolder= null)
        {
            // The absolute path is used for scanning and shadow copying, while PrivateBinPath
            // needs the path relative to AppPath.
            string folder = providerFolder != null ? Path.Combine(AbsolutePluginFolder, providerFolder) : AbsolutePluginFolder;
            string location = providerFolder != null ? Path.Combine(PluginFolder, providerFolder) : PluginFolder;
            // create a new AppDomain with all dlls in the rest folder inside its private bin path
            AppDomainSetup setup = new AppDomainSetup
            {
                ApplicationBase = AppPath,
                PrivateBinPath = location,
                DisallowApplicationBaseProbing = false,
                DisallowBindingRedirects = false,
                ShadowCopyFiles = "true",
                ShadowCopyDirectories = folder
            };

            AppDomain domain = AppDomain.CreateDomain
                (registryAppDomainName + DateTime.Now.Ticks,
                    null,
                    setup);

            Type type = typeof(FolderScan);
            try
            {
                var scanner = (FolderScan)domain.CreateInstanceFromAndUnwrap(type.Assembly.Location, type.FullName);

                IList<Descriptor> descriptors;
                // A web-API declaration takes precedence; when one is found, the assembly scan and
                // the unmanaged DLL scan are skipped.
                var descriptor = scanner.ScanFolderForRest(folder); // scan for connector in rest declaration form
                if (descriptor != null)
                {
                    descriptors = new List<Descriptor> { descriptor };
                }
                else
                {
                    descriptors = scanner.ScanFolder(folder, SearchOption);
                    if (descriptors != null && descriptors.Count > 0)
                    {
                        var dllList = scanner.ScanFolderForUnmanagedDlls(folder);
                        if (dllList != null && dllList.Count > 0)
                        {
                            foreach (var desc in descriptors)
                            {
                                // Every descriptor found in the folder shares the same unmanaged
                                // DLL list.
                                desc.UnmanagedDllList = dllList;
                            }
                        }
                    }
                }

                LogErrors(scanner.Errors);

                return descriptors;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw;
            }
            finally
            {
                // Always unloaded, even on failure, so assemblies loaded during the scan do not
                // stay in this process.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// extracts a connector_descriptor class from an assembly file.
        /// this function creates an isolated domain in which it loads the assembly from the file, then extracts a class describing the connector and returns it
        /// </summary>
        /// <param name="fileName">the assembly file</param>
        /// <returns> connector descriptor</returns>
        private Descriptor GetDescriptor(string providerFolder, string fileName)
        {
            string folder = Path.Combine(AbsolutePluginFolder, providerFolder);
            string file = Path.Combine(folder, fileName);
            string location = Path.Combine(PluginFolder, providerFolder);

            AppDomainSetup setup = new AppDomainSetup
            {
                ApplicationBase = AppPath,
                PrivateBinPath = location,
                DisallowApplicationBaseProbing = false,
                DisallowBindingRedirects = false,
                ShadowCopyFiles = "true",
                ShadowCopyDirectories = folder
            };

            var domain = AppDomain.CreateDomain
                (registryAppDomainName + DateTime.Now.Ticks,
                    null,
                    setup);

            Type type = typeof(FolderScan);
            try
            {
                var scanner = (FolderScan)domain.CreateInstanceFromAndUnwrap(type.Assembly.Location, type.FullName);

                // Same precedence as GetDescriptors: a web-API declaration in the folder wins over
                // the named file.
                Descriptor descriptor = scanner.ScanFolderForRest(folder); // scan for connector in rest declaration form
                if (descriptor == null)
                {
                    descriptor = scanner.ScanFile(file);
                    if (descriptor != null)
                    {
                        descriptor.UnmanagedDllList = scanner.ScanFolderForUnmanagedDlls(folder);
                    }
                }

                LogErrors(scanner.Errors);

                return descriptor;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw;
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Applies only to providers whose name starts with "rest", compared without regard to
        /// case; any other provider returns at once.
        /// </summary>
        private void HandleRestConnector(string setupFolder, ConnectorDescriptor connectorDescriptor)
        {
            if (connectorDescriptor?.Provider == null ||
                !connectorDescriptor.Provider.StartsWith("rest", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Start MongoDB for rest connectors only
            StartMongodb();

            //Check oauth2config attribute for rest connector
            string oauth2sValue;
            bool parsedOauth2sValue;
            string oauth2configValue;
            IDictionary<string, string> serviceDescription = connectorDescriptor.ServiceDescription;
            // OAuth2 setup needs OAuth2 parsed as true and a non-blank OAuth2Config value; without
            // either, only the database is started.
            if (IsTesting
                || serviceDescription == null
                || !serviceDescription.TryGetValue("OAuth2", out oauth2sValue)
                || !Boolean.TryParse(oauth2sValue, out parsedOauth2sValue)
                || !parsedOauth2sValue
                || !serviceDescription.TryGetValue("OAuth2Config", out oauth2configValue)
                || string.IsNullOrWhiteSpace(oauth2configValue))
            {
                return;
            }

            // The config path is taken relative to the connector's setup folder.
            oauth2configValue = Path.Combine(setupFolder, oauth2configValue);

            if (false == File.Exists(oauth2configValue))
            {
                var message = $"Registering OAuth2 provider. Cound not find a file {oauth2configValue}.";
                Log.Warn(message);
                throw new Exception(message);
            }

            // One manager is created lazily and shared by every OAuth2 connector.
            if (OAuth2Manager == null)
            {
                OAuth2Manager = new OAuth2ConnectorManager();
            }

            OAuth2Manager.RegisterConnector(oauth2configValue);

            // Start Self Host Nancy
            StartHttpServer();
        }

        private void StartHttpServer()
        {
            // Start the Self Host Http Server
            if (isForTesting || host != null)
            {
                return;
            }

            Log.Info($"Starting Http server on {Settings.ServerUri}");

            var nancyBootstrapper = new Bootstrapper(OAuth2Manager);
            var hostUris = new List<Uri>() {Settings.ServerUri};

            // The HTTPS address is added as a second binding next to the HTTP one.
            if (Settings.HttpsEnabled)
            {
                hostUris.Add(Settings.ServerHttpsUri);
            }

            host = new NancyHost(nancyBootstrapper, hostUris.ToArray());
            startNancy?.Invoke(host);
        }

        private void StartMongodb()
        {
            if (isForTesting || mongodb != null)
            {
                return; // Already started mongodb
            }

            mongodb = new MongodbWrapper(ServerContext.Current.RootFolder);
            startMongo?.Invoke(mongodb);
        }

        /// <summary>
        /// Each error is written as its key and value pair, an exception together with its
        /// messages.
        /// </summary>
        private void LogErrors(IDictionary<Exception, IList<string>> errors)
        {
            if (errors == null)
            {
                return;
            }

            foreach (var error in errors)
            {
                Log.Info(error);
            }
        }
    }
}
