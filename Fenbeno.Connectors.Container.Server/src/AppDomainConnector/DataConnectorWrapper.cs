/*
 * Hosts one connector plugin in its own AppDomain and forwards calls to a DataConnectorProxy
 * created inside that domain. The constructor builds the domain, which shadow-copies the plugin
 * folder and receives the resource root and log settings through InitializeDomain, and then
 * creates the proxy. OpenQuery or OpenMetadata must succeed before any method that goes through
 * ConnectorProxy, including ReadData; TestConnection, GetManifest and Count use the proxy field
 * directly and are instead gated by flags in the service description. Dispose unloads the domain
 * under a lock, releasing the enumerator, the proxy and the provider's unmanaged DLLs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Security.Policy;
using System.Threading;
using Prism.ETL.Shared;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Container.Tracing;
using log4net;
using LanguageExt;
using static LanguageExt.Prelude;
using ConnectionParameters = Fenbeno.Connectors.Base.ConnectionParameters;
using Query = Fenbeno.Connectors.Base.Query;
using InvalidParametersException = Prism.ETL.Shared.InvalidParametersException;
using ConnectionErrorCode = Prism.ETL.Shared.ConnectionErrorCode;

namespace Fenbeno.Connectors.Container.Server.AppDomainConnector
{
	public class DataConnectorWrapper : IDisposable
	{
		/// <summary>
		/// Reference to the object living inside domain; replaced by each CreateDomain call and set
		/// to null by Dispose.
		/// </summary>
		private DataConnectorProxy connectorProxy;
		private AppDomain domain;
		/// <summary>
		/// Set by OpenQuery or OpenMetadata only after the proxy call returns, and cleared by
		/// Dispose; ConnectorProxy checks it.
		/// </summary>
		private bool isOpen;
		private readonly string appPath;
		/// <summary>
		/// Serializes UnloadDomain so two disposals cannot unload the same domain twice.
		/// </summary>
		private readonly object lockObj = new object();
		private readonly string pluginFolder;
        private readonly ConnectorDescriptor connDescriptor;
		private readonly string assemblyName;
		/// <summary>
		/// Last statistics reported by a buffer, kept so the empty results ReadData returns at the
		/// end of data still carry row size and total rows.
		/// </summary>
		private BufferStatistics lastStatistics = BufferStatistics.Empty;
		private static readonly ILog log = LogManager.GetLogger(typeof(DataConnectorWrapper).FullName);
		/// <summary>
		/// Provider and table are set by OpenQuery and used only in the ETW trace events of
		/// ReadData.
		/// </summary>
		private string provider;
		private string table;
		/// <summary>
		/// Created by the first ReadData call and reused by later calls until the domain is
		/// unloaded.
		/// </summary>
		private IEnumerator<ReadDataResult> enumerator;
		/// <summary>
		/// A fresh GUID per wrapper, used as the domain's friendly name, so each wrapper gets a
		/// distinct domain.
		/// </summary>
		private readonly string domainId;

		public DataConnectorWrapper(ConnectorDescriptor connDescriptor, string appPath, string assemblyName, string pluginFolder)
		{
			log.Debug($"Constructor: params {appPath}, {assemblyName}, {pluginFolder}");
		    this.appPath = appPath;
		    this.pluginFolder = pluginFolder;
		    this.connDescriptor = connDescriptor;
		    this.assemblyName = assemblyName;
		    domainId = Guid.NewGuid().ToString();
			// Runs during construction, so the proxy field is already set when OpenQuery or
			// OpenMetadata is called.
			CreateDomain();
        }

	    private DataConnectorProxy ConnectorProxy
	    {
	        get
	        {
	            if (!isOpen)
	            {
	                throw new InvalidRequestException("Datareader is closed.");
	            }
	            return connectorProxy;
	        }
        }

		public bool IsDisposed { get; private set; }

	    private void CreateDomain()
		{
			log.Debug("CreateDomain: creating");
			// When the domain already exists, only a new proxy is created inside it.
			if (domain == null)
			{
				var pluginPath = Path.Combine(appPath, pluginFolder);
				var setup = new AppDomainSetup
				{
					ApplicationName = connDescriptor.Provider,
					ApplicationBase = appPath,
					PrivateBinPath = pluginFolder,
					DisallowApplicationBaseProbing = false,
					DisallowBindingRedirects = false,
					ShadowCopyFiles = "true",
					ShadowCopyDirectories = pluginPath,
					DynamicBase = pluginPath,
					AppDomainInitializer = InitializeDomain,
					AppDomainInitializerArguments = new[] {Path.GetFullPath(Settings.ResourceRootFolder),
						(string) log4net.GlobalContext.Properties["LogRoot"], (string) log4net.GlobalContext.Properties["MonitoringLog"]}
				};
				domain = AppDomain.CreateDomain(domainId, null, setup);
                // Unmanaged DLLS need to be loaded because a managed DLL cannot search for an exact version of an unmanaged DLL
                UnmanagedDllManager.Instance.LoadUnmanagedDlls(connDescriptor.Provider);
				log.Debug($"Created domain {domainId}.");
            }

			// The proxy type is instantiated inside the new domain and unwrapped, so calls on it
			// run in that domain.
			connectorProxy = (DataConnectorProxy) domain.CreateInstanceAndUnwrap(
				typeof(DataConnectorProxy).Assembly.FullName,
				typeof(DataConnectorProxy).FullName);

			// apply the log context to the proxy
			var logHeaders = CallContext.GetData("@logHeaders") as Map<string, string>?;
			// When no headers were stored in the call context, a null dictionary is passed to the
			// proxy.
			var logHeadersDict = logHeaders?.ToDictionary(x => x.Key, x => x.Value);
			connectorProxy.SetLogHeaders(logHeadersDict);
			log.Debug("CreateDomain: finished");
		}

		/// <summary>
		/// Runs in the connector's domain before any connector code: the domain's own settings come from the
		/// program's configuration only, and a connector may swap the configuration system before reading them
		/// (Mono's System.Web does), so the server's resource root (config or -Parameter) is handed on, a relative one
		/// taken from the program's folder (MONO_IOMAP maps backslashes a connector adds only in full paths).
		/// The domain logs through the server's log4net.config, to the server's log files.
		/// </summary>
		private static void InitializeDomain(string[] values)
		{
			// The indexes match the order of AppDomainInitializerArguments: resource root, then
			// log root, then monitoring log.
			Settings.SetValue("ResourceRootFolder", values[0]);
			log4net.GlobalContext.Properties["LogRoot"] = values[1];
			log4net.GlobalContext.Properties["MonitoringLog"] = values[2];
			log4net.Config.XmlConfigurator.Configure(new FileInfo("log4net.config"));
		}

		private void UnloadDomain()
		{
			lock (lockObj)
			{
				// A second call after unloading returns here, because domain is set to null below.
				if (domain == null) return;
				if (log.IsDebugEnabled) log.Debug("Closing...");
				// The enumerator and the proxy are disposed before AppDomain.Unload, while the
				// domain that holds their remote objects still exists.
				enumerator.SafeDispose();
				connectorProxy.SafeDispose();
				AppDomain.Unload(domain);
                domain = null;
                // The unmanaged DLLs are freed only after the domain has been unloaded.
                UnmanagedDllManager.Instance.FreeUnmanagedDlls(connDescriptor.Provider);
				log.Debug($"Unloaded {domainId} domain on thread {Thread.CurrentThread.ManagedThreadId}.");
			}
		}

		public bool ReadData(string sessionId, out ReadDataResult result)
		{
			EtwTracer.Log.DataConnectorWrapperStart(sessionId, provider, table);
			// The enumerator kind is chosen once, so a change to the DataBlockManagement setting
			// after the first read has no effect on this wrapper.
			if (enumerator == null)
			{
			    enumerator = IsChunked()
			        ? (IEnumerator<ReadDataResult>) new ChunkedDataEnumerable(ConnectorProxy).GetEnumerator()
			        : new ContinuousDataEnumerable(ConnectorProxy).GetEnumerator();
			}
			var hasBuffer = enumerator.MoveNext();
			// A null Current keeps the previous statistics instead of replacing them.
			lastStatistics = enumerator.Current?.Stats ?? lastStatistics;
			// Keeps row size and total rows but zeroes the middle figure; for example, stats (40,
			// 500, 1000) become (40, 0, 1000) for empty results.
			var lastStats = new BufferStatistics(lastStatistics.RowSize, 0, lastStatistics.TotalRows);
			// A null Current while more data remains still yields an empty buffer, so the caller
			// keeps reading.
			result = hasBuffer
				? (enumerator.Current ?? new ReadDataResult(new byte[0], lastStats))
				: new ReadDataResult(new byte[0], lastStats);

			// The stop event is traced only once the enumerator reports no more data.
			if (!hasBuffer)
			    EtwTracer.Log.DataConnectorWrapperStop(sessionId, provider, table);

			return hasBuffer;
		}

		private bool IsChunked()
		{
            string dataBlockManagement;
            // The instance description overrides the global setting; a value of "0" selects
            // continuous reading and "2" selects chunked reading.
            if (!connDescriptor.InstanceDescription.TryGetValue("DataBlockManagement", out dataBlockManagement))
            {
                return Settings.DataBlockManagement != 0;
            }
            // Convert.ToInt32 throws FormatException when the value is not a number.
            return Convert.ToInt32(dataBlockManagement) != 0;
        }

		public void OpenQuery(
            ConnectionParameters parameters,
		    Query qry)
		{
			if (parameters == null)
				throw new ArgumentNullException("parameters");

			if (parameters.Parameters == null)
				throw new ArgumentNullException("Parameters");

			// The connector assembly is loaded into the domain before the query opens;
			// OpenMetadata does not load it.
			connectorProxy.LoadAssembly(assemblyName);
            connectorProxy.OpenQuery(connDescriptor, parameters, qry);
			// If the proxy throws, isOpen stays false and the ConnectorProxy-based methods keep
			// refusing calls.
			isOpen = true;
			provider = parameters.Parameters["ProviderType"];
			table = qry.Table;
		}

        public void OpenMetadata(ConnectionParameters parameters)
        {
			if (parameters == null)
				throw new ArgumentNullException("parameters");

			if (parameters.Parameters == null)
				throw new ArgumentNullException("Parameters");

			connectorProxy.OpenMetadata(connDescriptor, parameters);
			isOpen = true;
        }

	    public Dictionary<string, string> GetConnectorDetails()
	    {
	        log.Debug("GetConnectorDetails");
	        return ConnectorProxy.GetConnectorDetails();
	    }

		public List<string> GetDatabaseNames()
		{
			log.Debug("GetDatabaseNames");
			return ConnectorProxy.GetDatabaseNames();
		}

		public List<TableSchema> GetAllTablesSchema(string schemaName)
		{
		    log.Debug($"GetAllTablesSchema for {schemaName}");
		    return ConnectorProxy.GetAllTablesSchema(schemaName);
		}

		public TableSchema GetTableSchema(string schemaName, string tableName, string sql, bool fetchRelations)
		{
			log.Debug($"GetTableSchema: params {schemaName}, {tableName} , {sql} , {fetchRelations} ");
			return ConnectorProxy.GetTableSchema(schemaName, tableName, sql, fetchRelations);
		}

	    public byte[] GetPreviewData(Base.Query previewQuery, int rowCount)
	    {
	        previewQuery.ArgumentNotNull("previewQuery");
	        log.Debug($"GetPreviewData: params {previewQuery.Schema}, {previewQuery.Table} , {previewQuery.SqlExpression} , {rowCount} ");
	        // The server's BinarySerialization setting decides how the proxy encodes the preview
	        // bytes.
	        return ConnectorProxy.GetPreviewData(previewQuery, rowCount, Settings.BinarySerialization);
	    }

        private Option<bool> IsLiveSupported()
	    {
	        // Returns None when the key is absent or when parseBool cannot read the value; "true"
	        // and "false" both give Some.
	        var opt = connDescriptor.ServiceDescription.TryGetValue("IsLiveSupported");
	        return opt.Match(
	            s => parseBool(s),
	            () => Option<bool>.None);
	    }

        private Option<bool> IsCountableSupported()
	    {
	        var opt = connDescriptor.ServiceDescription.TryGetValue("IsCountableSupported");
	        return opt.Match(
	            s => parseBool(s),
	            () => Option<bool>.None);
	    }

        public void TestConnection(ConnectionParameters parameters)
	    {
	        // Arrange for correct error message for legacy connectors
	        match(IsLiveSupported(),
	            _ => connectorProxy.TestConnection(connDescriptor, parameters),
	            () => { throw new InvalidParametersException { ErrorCode = ConnectionErrorCode.Incomplete, ErrorMessage = "Not supported." }; }
	        );
	    }

        public string GetManifest()
	    {
	        return match(IsLiveSupported(),
	            _ => connectorProxy.GetManifest(connDescriptor),
	            () => { throw new InvalidParametersException { ErrorCode = ConnectionErrorCode.Incomplete, ErrorMessage = "Not supported." }; }
	        );
	    }

        public long Count(ConnectionParameters parameters, Query query)
	    {
	        // Gated by IsCountableSupported in the same way TestConnection and GetManifest are
	        // gated by IsLiveSupported.
	        return match(IsCountableSupported(),
	            _ => connectorProxy.Count(connDescriptor, parameters, query),
	            () => { throw new InvalidParametersException { ErrorCode = ConnectionErrorCode.Incomplete, ErrorMessage = "Not supported." }; }
	        );
	    }

        public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			// Repeated Dispose calls do nothing, and there is no finalizer path that does work,
			// since disposing false returns at once.
			if (IsDisposed) return;
			if (!disposing) return;

            UnloadDomain();
            // Once the proxy field is null and isOpen is false, later calls through ConnectorProxy
            // throw InvalidRequestException.
            connectorProxy = null;
            IsDisposed = true;
		    isOpen = false;
		}
	}
}
