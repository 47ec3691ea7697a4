/*
 * Implements the Thrift connector-management service by forwarding add, update, remove, list and
 * sync requests to a shared connector factory; CreateServer wraps it in a thread-pool Thrift
 * server. Add and Update read a JSON PackageDescriptor from the given file and hand the factory
 * the folder that holds it. The mutating calls run through Execute, which blocks the file-system
 * watcher while they work and schedules the unblock afterwards, so that watcher batches processed
 * during that time are dropped instead of being reprocessed. Failures reach clients as Thrift
 * exceptions whose Why field carries the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using Newtonsoft.Json;
using Prism.ETL.Shared;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Container.Management;
using Thrift;
using Thrift.Protocol;
using Thrift.Server;
using Thrift.Transport;

namespace Fenbeno.Connectors.Container.Server
{
    public class ConnectorServiceImpl : ConnectorService.Iface
    {
        /// <summary>
        /// The logger is named after the generated ConnectorService type, not this class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(ConnectorService).ToString());
        private readonly DataConnectorFactoryBase factory;
        private readonly FsWatcher fsWatcher;

        /// <summary>
        /// Private, so instances are created only by CreateServer.
        /// </summary>
        private ConnectorServiceImpl(DataConnectorFactoryBase factory, FsWatcher fsWatcher)
        {
            this.factory = factory;
            this.fsWatcher = fsWatcher;
        }

        public void Add(string descrFile)
        {
            log.Info($"Add connector, descriptor file = {descrFile}");
            // Watcher events stay blocked for this lambda and for five seconds after it ends, even
            // when it throws.
            Execute(() => {
                // A missing file becomes an AddConnectorException with a readable message rather
                // than a file-not-found exception reaching the client.
                if (!File.Exists(descrFile))
                {
                    var message = $"Adding connector error: file {descrFile} does not exist.";
                    log.Warn(message);
                    throw new AddConnectorException { Why = message };
                }

                PackageDescriptor pd = null;
                StreamReader file = null;
                try
                {
                    file = File.OpenText(descrFile);
                    var ser = new JsonSerializer();
                    pd = (PackageDescriptor)ser.Deserialize(file, typeof(PackageDescriptor));
                }
                catch (Exception e)
                {
                    var message = $"Adding connector error: could not deserialize {descrFile} - error : {e.Message}";
                    log.Warn(message);
                    log.Warn($"Error details: {e.StackTrace}");
                    throw new AddConnectorException { Why = message };
                }
                finally
                {
                    if (file != null)
                    {
                        file.SafeDispose();
                    }
                }
                try
                {
                    // The descriptor's directory is taken as the connector folder, e.g.
                    // connectors/Foo/descriptor.json gives connectors/Foo.
                    var connectorFolder = Path.GetDirectoryName(descrFile);
                    this.factory.AddConnector(connectorFolder, pd);
                }
                catch (Exception e)
                {
                    log.Warn(e.Message);
                    // Any factory failure, whatever its type, reaches the client as
                    // AddConnectorException carrying only the message.
                    throw new AddConnectorException { Why = e.Message };
                }
            });
        }

        public void Update(string descrFile)
        {
            log.Info($"Connector update descriptor file = {descrFile}");
            // Same steps as Add, but calls UpdateConnector and reports failures as
            // UpdateConnectorException.
            Execute(() => {
                if (!File.Exists(descrFile))
                {
                    var message = $"Updating connector error: file {descrFile} does not exist.";
                    log.Warn(message);
                    throw new UpdateConnectorException { Why = message };
                }

                PackageDescriptor pd = null;
                StreamReader file = null;
                try
                {
                    file = File.OpenText(descrFile);
                    var ser = new JsonSerializer();
                    pd = (PackageDescriptor)ser.Deserialize(file, typeof(PackageDescriptor));
                }
                catch (Exception e)
                {
                    var message = $"Updating connector error: could not deserialize {descrFile} - error : {e.Message}";
                    log.Warn(message);
                    log.Warn($"Error details: {e.StackTrace}");
                    throw new UpdateConnectorException { Why = message };
                }
                finally
                {
                    if (file != null)
                    {
                        file.SafeDispose();
                    }
                }

                try
                {
                    var connectorFolder = Path.GetDirectoryName(descrFile);
                    this.factory.UpdateConnector(connectorFolder, pd);
                }
                catch (Exception e)
                {
                    log.Warn(e.Message);
                    throw new UpdateConnectorException { Why = e.Message };
                }
            });
        }

        public void Remove(string provider)
        {
            log.Info($"Remove connector {provider}");
            Execute(() =>
            {
                // Unlike Add and Update, exceptions from RemoveConnector are passed on without
                // being wrapped.
                this.factory.RemoveConnector(provider);
            });
        }

        public List<ConnectorInfo> List()
        {
            log.Info($"List");
            // Not run through Execute, so listing does not block the watcher; one ConnectorInfo is
            // produced per factory entry, keyed by provider.
            return this.factory.GetDictionary().Select(pair => new ConnectorInfo
            {
                Provider = pair.Key,
                Version = pair.Value.ConnectorAssemblyInfo.Version.ToString(),
                AssemblyName = pair.Value.ConnectorAssemblyInfo.AssemblyName,
                AssemblyFileName = pair.Value.ConnectorAssemblyInfo.AssemblyFileName,
                Folder = pair.Value.ConnectorAssemblyInfo.Folder
            }).ToList();
        }

        public void Sync()
        {
            log.Info($"Sync");
            Execute(() =>
            {
                try
                {
                    // Service data is cleared before Init reloads it from the ZooKeeper connection
                    // string and path, so a failure in Init leaves the data already cleared.
                    this.factory.CleanServiceData();
                    this.factory.Init(Settings.ZkConnectionString, Settings.ZkPath);
                }
                catch (Exception e)
                {
                    log.Warn(e.Message);
                    throw new SyncException { Why = e.Message };
                }
            });
        }

        public void Close(string sessionId)
        {
            // Runs outside Execute; the session is closed on the factory's own Thrift server.
            this.factory.ThriftServer.CloseConnection(sessionId);
        }

        public void BeginTrace()
        {
        }

        public void EndTrace()
        {
        }

        /// <summary>
        /// The serverTransport out parameter hands the caller the listening transport created here.
        /// </summary>
        internal static TServer CreateServer(DataConnectorFactoryBase factory, FsWatcher fsWatcher, out TServerTransport serverTransport)
        {
            log.Info("Creating Connector Management Service");
            var serviceImpl = new ConnectorServiceImpl(factory, fsWatcher);
            var processor = new ConnectorService.Processor(serviceImpl);

            // Only Tcp and Pipes are handled; any other setting throws NotSupportedException.
            switch (Settings.ManagementTransport)
            {
                case ServerTransport.Tcp:
                    serverTransport = new TServerSocket(Settings.ManagementPort);
                    break;
                case ServerTransport.Pipes:
                    serverTransport = new TNamedPipeServerTransport(Settings.ManagementPipeName);
                    break;
                default:
                    throw new NotSupportedException("Protocol http is not supported.");
            }
            // Clients must use framed transport with the binary protocol to talk to this server.
            return new TThreadPoolServer(processor,serverTransport, new TFramedTransport.Factory(), new TBinaryProtocol.Factory());
        }

        private void Execute(Action action)
        {
            // Blocking comes before the action and the unblock sits in finally, so an exception in
            // the action still leads to events being unblocked later.
            this.fsWatcher.BlockEvents();
            try
            {
                // A null action only blocks and schedules the unblock.
                action?.Invoke();
            }
            finally
            {
                this.fsWatcher.UnblockEvents();
            } 
        }
    }
}
