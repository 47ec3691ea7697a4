/*
 * Serves connector requests over Thrift. Each call finds its connector through the "ProviderType"
 * entry of its connection parameters and asks the factory for a connector, a data reader or a
 * metadata reader. Data and metadata reads are session based: Open or OpenMetadata creates a GUID
 * session whose context sits in the shared MemoryCache with a sliding timeout, and later calls
 * pass that id back. The cache entries' removal callbacks do all the cleanup, so CloseConnection,
 * timeout and reader failure all end a session the same way. A per-thread slot remembers the
 * current session, so a new open or the end of the network connection closes the previous one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Runtime.Caching;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using LanguageExt;
using Prism.ETL.Shared;
using static Prism.ETL.Shared.DataReaderService;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Base.Logging;
using Fenbeno.Connectors.Container.Tracing;
using Thrift.Protocol;
using Thrift.Server;
using Thrift.Transport;
using Trace = System.Diagnostics.Trace;
using ConnectionParameters = Prism.ETL.Shared.ConnectionParameters;
using InvalidParametersException = Prism.ETL.Shared.InvalidParametersException;
using ConnectionErrorCode = Prism.ETL.Shared.ConnectionErrorCode;

namespace Fenbeno.Connectors.Container.Server
{
    /// <summary>
    /// One instance is both the service implementation given to the Processor and the event handler
    /// that sees client connections open and close.
    /// </summary>
    public class ThriftServer : TServerEventHandler, Iface
    {

        private static readonly ILog log;

        /// <summary>
        /// Runs once before first use. The log4net config path is relative, so it resolves against
        /// the process's current directory. The UDP listener joins the process-wide Trace listeners
        /// only when the setting is on.
        /// </summary>
        static ThriftServer()
        {
            log = LogManager.GetLogger(typeof(ThriftServer).ToString());
            log4net.Config.XmlConfigurator.Configure(new FileInfo("log4net.config"));
            if (Settings.LogUdpTrace)
            {
                var udpTraceListener = new UdpTraceListener(Settings.UdpRemoteHost, Settings.UdpPort);
                System.Diagnostics.Trace.Listeners.Add(udpTraceListener);
            }
        }

        /// <summary>
        /// Process-wide default cache. It holds data session contexts and metadata session
        /// contexts, both keyed by session GUID, and stored reader exceptions keyed "ex/" plus the
        /// GUID. Because both kinds of context share one key space, each getter casts or
        /// type-checks what it finds.
        /// </summary>
        private readonly MemoryCache memoryCache = MemoryCache.Default;
        /// <summary>
        /// Holds the last session opened on the current thread, or null when there is none. Open
        /// and OpenMetadata close it before replacing it, deleteContext closes it when the
        /// connection ends, and the removal callbacks reset it.
        /// </summary>
        private readonly ThreadLocal<string> sessionThreadLocal = new ThreadLocal<string>(() => null);
        private readonly DataConnectorFactoryBase factory;

        /// <summary>
        /// 1024 * 1024 => 1 MB
        /// </summary>
        private const float megaByte = 1024 * 1024;

        /// <summary>
        /// This dictionary key is going to hold the provider type.
        /// </summary>
        private const string providerType = "ProviderType";

        public ThriftServer(DataConnectorFactoryBase factory)
        {
            this.factory = factory;
        }

        /// <summary>
        /// Needs no session and creates a new connector per call. Any failure, including an unknown
        /// service name, is logged and sent back as InvalidRequestException with the original
        /// message and stack trace.
        /// </summary>
        public string GetManifest(string service)
        {
            log.Info($"Getting mainfest for {service}");
            try
            {
                var connector = factory.CreateConnector(service);
                var res = connector.GetManifest();
                log.Info($"Got manifest for {service}");
                return res;
            }
            catch (Exception ex)
            {
                log.Info(ex.Message);
                throw new InvalidRequestException { Why = ex.Message, Trace = ex.StackTrace };
            }
        }

        /// <summary>
        /// Needs no session. A missing ProviderType entry fails with UNSPECIFIED before any
        /// connector is created.
        /// </summary>
        public void TestConnection(ConnectionParameters parameters)
        {
            // No sessionId validation, and no sessionId added to the logContext dictionary
            ValidationUtils.ArgumentNotNull(parameters, nameof(parameters));

            if (!parameters.Parameters.TryGetValue(providerType, out var connectorId))
            {
                log.Debug("Bad connection parameters: service name not found");
                throw new InvalidParametersException(ConnectionErrorCode.UNSPECIFIED, "Bad connection parameters: service name not found");
            }

            log.Info($"Testing connection for {connectorId}");
            // CreateConnector runs before the try, so an exception from it reaches the caller as
            // is, not as InvalidParametersException.
            var connector = factory.CreateConnector(connectorId);
            try
            {
                connector.TestConnection(ParameterConvert.ToBase(parameters));
                log.Info($"Tested connection for {connectorId}");
            }
            catch (Base.InvalidParametersException ex)
            {
                log.Info($"Test connection for {connectorId} failed: " +
                         $"DbSourceErrorMessage = {ex.DbSourceErrorMessage}, " +
                         $"ErrorCode = {ex.ErrorCode}, " +
                         $"ErrorMessage = {ex.ErrorMessage}, " +
                         $"WrongParameter = {ex.WrongParameter}.");
                // Connector-level parameter errors are logged field by field and converted to the
                // Thrift exception type. Any other failure becomes UNSPECIFIED, carrying the
                // original message and stack trace.
                throw ParameterConvert.ToThrift(ex);
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                throw new InvalidParametersException { ErrorCode = ConnectionErrorCode.UNSPECIFIED, ErrorMessage = ex.Message, Trace = ex.StackTrace };
            }
        }

        /// <summary>
        /// Same lookup and error mapping as TestConnection, except that connector creation is
        /// inside the try, so its failures are mapped too. Both arguments are converted to base
        /// types before the connector counts.
        /// </summary>
        public long Count(ConnectionParameters parameters, EtlQuery query)
        {
            // No sessionId validation, and no sessionId added to the logContext dictionary
            ValidationUtils.ArgumentNotNull(parameters, nameof(parameters));
            ValidationUtils.ArgumentNotNull(query, nameof(query));

            if (!parameters.Parameters.TryGetValue(providerType, out var connectorId))
            {
                log.Debug("Bad connection parameters: service name not found");
                throw new InvalidParametersException(ConnectionErrorCode.UNSPECIFIED, "Bad connection parameters: service name not found");
            }

            log.Info($"Count : provider= {connectorId}, schema= {query.Schema}, table= {query.Table} ");
            try
            {
                return factory.CreateConnector(connectorId).Count(ParameterConvert.ToBase(parameters), ParameterConvert.ToBase(query));
            }
            catch (Base.InvalidParametersException ex)
            {
                log.Info($"Count : provider= {connectorId}, schema= {query.Schema}, table= {query.Table} failed because of {ex.ErrorMessage}");
                throw ParameterConvert.ToThrift(ex);
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                throw new InvalidParametersException { ErrorCode = ConnectionErrorCode.UNSPECIFIED, ErrorMessage = ex.Message, Trace = ex.StackTrace };
            }
        }

        /// <summary>
        /// Starts a data session and returns its id before any data is read. The reader runs on a
        /// thread-pool task, and the client then pulls its output block by block through
        /// ReadNextDataBlock.
        /// </summary>
        public string Open(ConnectionParameters parameters, EtlQuery query)
        {
            ValidationUtils.ArgumentNotNull(parameters, nameof(parameters));
            ValidationUtils.ArgumentNotNull(query, nameof(query));

            if (!parameters.Parameters.TryGetValue(providerType, out var connectorId))
            {
                throw new InvalidRequestException("Bad connection parameters: ConnectorId not found");
            }

            // There can be only one session per thread.
            CloseConnection(sessionThreadLocal.Value);
            // Drops any Windows impersonation on this thread before the new session's work starts.
            RevertImpersonation();

            // Init reader context.
            string sessionId = Guid.NewGuid().ToString();
            // Recorded so that a later Open, OpenMetadata or the end of the connection can find
            // and close this session.
            sessionThreadLocal.Value = sessionId;
            string etlTableName = query.Table;
            string message = $"ThriftServer - Openning connection for connector {connectorId}, table= {etlTableName}, new session {sessionId}";
            log.Debug(message);
            EtwTracer.Log.ConnectorOpenStart(sessionId, connectorId, etlTableName);

            // Create new cancellation token.
            var cancellationTokenSource = new CancellationTokenSource();

            // Create log context
            var logContext = CreateLogContext(sessionId, parameters, query);

            // Create and fill reader context.
            var context = CreateContext(sessionId, connectorId, etlTableName, cancellationTokenSource, logContext.ToReadOnlyDictionary());

            // Start asynchronous reader.
            var cancellationToken = cancellationTokenSource.Token;
            // The reader gets the cached context and a token from the same source. Its error
            // callback stores the exception under this session id and closes the session, so the
            // next ReadNextDataBlock can report the real cause.
            var reader = new DataReader(context, factory, connectorId, parameters, query,
                ex => StoreLastException(sessionId, ex), cancellationToken);
            // The task is neither awaited nor kept, so Open returns at once and the session id is
            // the client's only handle on the read.
            Task.Run(() => reader.Execute());

            message = $"ThriftServer - Connection opened for connector {connectorId}, table= {query.Table}, new session= {sessionId}";
            log.Info(message);

            // Return session ID.
            return sessionId;
        }

        /// <summary>
        /// Returns one block per call. A completed or disposed session yields an empty result with
        /// HasMore false. Otherwise it returns what ReadData yields, with HasMore worked out again
        /// after the read. Any failure closes the session and surfaces as TimedOutException or
        /// InvalidRequestException.
        /// </summary>
        public DataResult ReadNextDataBlock(string sessionId)
        {
            RevertImpersonation();
            LogContextUtil.SetInProcess();
           
            // Start empty so that the catch blocks can still log when GetContext itself throws.
            var provider = string.Empty;
            var table = string.Empty;
            // Default answer for a finished session: no data, no more, and a zero-length array
            // rather than null.
            var result = new DataResult { HasMore = false, HasData = false, Values = new byte[0] };
            try
            {
                // Find reader context.
                var context = GetContext(sessionId);
                provider = context.Provider;
                table = context.Table;
                string logMessage = string.Empty;

                // Checked before the read so the message matches the same chunk as the check after
                // the increment. With LogStep 10, chunks counted 0, 10 and 20 are logged as
                // chunkNo 1, 11 and 21. LogStep must be nonzero, since both checks take a
                // remainder by it.
                if (context.Stats.ChunkNumber % Settings.LogStep == 0)
                {
                    logMessage = $"ThriftServer - reading next chunk, session= {sessionId}, provider= {provider}, table= {table}";
                }

                EtwTracer.Log.ConnectorReadStart(sessionId, provider, table);

                // Read data block.
                bool hasMore = !context.IsCompleted && !context.IsDisposed;
                // A session that already finished still answers normally, and its statistics are
                // handed to the log context at this point.
                if (!hasMore)
                {
                    LogContextUtil.SetStatistics(context.Stats);
                    logMessage = $"ThriftServer - No more data, session= {sessionId}, provider= {provider}, table= {table}";
                    EtwTracer.Log.ConnectorReadStop(sessionId, context.Provider, table, logMessage, 0);
                    return result;
                }

                result.Values = context.ReadData();

                // Determine if more data is present.
                hasMore = !context.IsCompleted && !context.IsDisposed;
                result.HasMore = hasMore;
                // HasData is false for both a null and a zero-length block, so a client can get
                // HasMore true with no data in the same result.
                result.HasData = result.Values != null && result.Values.Length != 0;

                // Log progress.
                int blockSize = result.Values?.Length ?? 0;
                // Size in megabytes as a float: a 524288-byte block adds 0.5 to TotalSizeMb.
                float readSize = blockSize / megaByte;
                context.Stats.TotalSizeMb += readSize;
                context.Stats.ChunkNumber += 1;

                if ((context.Stats.ChunkNumber - 1) % Settings.LogStep == 0)
                {
                    logMessage = $"ThriftServer - Read data block, hasMore= {result.HasMore}, session= {sessionId}, " +
                                 $"provider= {provider}, table = {table}, " +
                                 $"chunkNo= {context.Stats.ChunkNumber}, readsize= {readSize} mb, totalSize= {context.Stats.TotalSizeMb} mb";

                    var metricDictionary = new Dictionary<string, object>
                    {
                        { "chunkNo", context.Stats.ChunkNumber },
                        { "readSize", readSize },
                        { "totalSize", context.Stats.TotalSizeMb }
                    };

                    log.Info(logMessage, metricDictionary);
                }

                // Also set on the read that sees the session finish, so the statistics are
                // recorded even if the client never calls again.
                if (!hasMore)
                {
                    LogContextUtil.SetStatistics(context.Stats);
                }

                EtwTracer.Log.ThroughputWrite(readSize);
                EtwTracer.Log.ConnectorReadStop(sessionId, context.Provider, table, logMessage, blockSize);

                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation with no stored exception is reported as a timeout. If a reader
                // exception was stored, its innermost exception is reported instead. The session
                // is closed first either way; that does nothing if the reader's error callback
                // already removed it.
                LogContextUtil.SetFailed();
                CloseConnection(sessionId);

                var exception = GetLastException(sessionId);
                if (exception == null)
                {
                    EtwTracer.Log.ConnectorReadStop(sessionId, provider, table, "Timeout", 0);
                    // Client awaits for timeout error code to handle the case.
                    throw new TimedOutException();
                }

                EtwTracer.Log.ConnectorReadStop(sessionId, provider, table, exception.Message, 0);
                throw new InvalidRequestException(exception.Message) { Trace = exception.StackTrace };
            }
            catch (Exception ex)
            {
                // Other failures also close the session. These include an unknown or expired id,
                // and a metadata session id, which fails the cast in GetContext. A stored reader
                // exception takes precedence over the local one.
                LogContextUtil.SetFailed();
                CloseConnection(sessionId);

                var exception = GetLastException(sessionId) ?? ex;
                EtwTracer.Log.ConnectorReadStop(sessionId, provider, table, exception.Message, 0);
                throw new InvalidRequestException(exception.Message) { Trace = exception.StackTrace };
            }
        }

        /// <summary>
        /// Null and unknown ids return early, so repeated calls do nothing. Removing the cache
        /// entry is what ends a session: the entry's RemovedCallback does the cancelling, disposing
        /// and slot clearing.
        /// </summary>
        public void CloseConnection(string sessionId)
        {
            if (sessionId == null || !memoryCache.Contains(sessionId))
            {
                return;
            }

            log.Debug($"ThriftServer - Closing connector {sessionId}");
            memoryCache.Remove(sessionId);
        }

        /// <summary>
        /// Works like Open, but the metadata reader is opened synchronously inside
        /// CreateMetadataContext. Connection errors are therefore thrown here rather than on a
        /// later getter call.
        /// </summary>
        public string OpenMetadata(ConnectionParameters parameters)
        {
            // No sessionId validation. a new sessionid will be created.
            ValidationUtils.ArgumentNotNull(parameters, nameof(parameters));

            if (!parameters.Parameters.TryGetValue(providerType, out var connectorId))
            {
                throw new InvalidRequestException("Bad connection parameters: ConnectorId not found");
            }

            // There can be only one session per thread.
            CloseConnection(sessionThreadLocal.Value);
            RevertImpersonation();

            // Init meta context.
            string sessionId = Guid.NewGuid().ToString();
            sessionThreadLocal.Value = sessionId;

            // Create log context
            var logContext = CreateLogContext(sessionId, parameters);

            string message = $"ThriftServer - Openning connection for metadata connector {connectorId} , new session {sessionId}";
            // Throws InvalidRequestException if opening fails, so the success line below is only
            // logged when the session is cached.
            CreateMetadataContext(sessionId, connectorId, parameters, logContext.ToReadOnlyDictionary());
            log.Info(message);

            // Return session ID.
            return sessionId;
        }

        /// <summary>
        /// Each metadata getter goes through SafeExecute, which resolves the session's reader and
        /// maps failures the same way.
        /// </summary>
        public Dictionary<string, string> GetConnectorDetails(string sessionId)
        {
            var message = $"ThriftServer - session = {sessionId}. Getting Connector Details";
            return SafeExecute(sessionId, message, meta => meta.GetConnectorDetails());
        }

        public List<string> GetDatabaseNames(string sessionId)
        {
            var message = $"ThriftServer - session = {sessionId}. Getting Database list";
            return SafeExecute(sessionId, message, meta => meta.GetDatabaseNames());
        }

        public byte[] GetPreviewData(string sessionId, EtlQuery query, int numberOfRows)
        {
           ValidationUtils.ArgumentNotNull(query, nameof(query));

            var message = $"ThriftServer - session= {sessionId}. Getting Preview data for schema= {query.Schema}, table= {query.Table},sql = {query.SqlExpression}";

            // Row count is capped: asking for 5000 rows with MaxPreviewDataSize 1000 passes 1000,
            // and smaller requests pass unchanged.
            return SafeExecute(sessionId, message, meta => meta.GetPreviewData(ParameterConvert.ToBase(query), Math.Min(numberOfRows, Settings.MaxPreviewDataSize)));
        }

        public List<EtlTableSchema> GetAllTablesSchema(string sessionId, string schemaName)
        {
            var message = $"ThriftServer - session= {sessionId}. Getting allTables metadata for schema = {schemaName}";

            return SafeExecute(sessionId, message, meta =>
            {
                var baseTables = meta.GetAllTablesSchema(schemaName);
                // A null result from the reader stays null instead of becoming an empty list.
                if (baseTables == null)
                {
                    return null;
                }
                return baseTables.Select(ts => ParameterConvert.ToThrift(ts)).ToList();
            });
        }

        public EtlTableSchema GetTableSchema(string sessionId, string schemaName, string tableName, string sql, bool fetchRelations)
        {
            var message = $"ThriftServer - session= {sessionId}. Getting TableSchema schema= {schemaName}, table= {tableName}, sql= {sql}";

            // Same null pass-through as GetAllTablesSchema, for one converted table schema.
            return SafeExecute(sessionId, message, meta =>
            {
                var baseTable = meta.GetTableSchema(schemaName, tableName, sql, fetchRelations);
                if (baseTable == null)
                {
                    return null;
                }
                return ParameterConvert.ToThrift(baseTable);
            });
        }

        private static void RevertImpersonation()
        {
            // Impersonation is Windows' own: elsewhere (Mono) there is none to undo, and GetCurrent(true) is not implemented.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return;
            }
            // With true, GetCurrent returns null when the thread is not impersonating, so there is
            // nothing to undo.
            var curr = WindowsIdentity.GetCurrent(true);
            if (curr == null)
            {
                return;
            }
            // Impersonating the zero token returns the thread to the process identity.
            WindowsIdentity.Impersonate(IntPtr.Zero);
            log.Debug($"ThriftServer - Undo impersonation.");
        }

        /// <summary>
        /// Missing or expired ids fail with "Wrong sessionId". A metadata session id passes the
        /// lookup but fails at the cast.
        /// </summary>
        private DataReaderContext GetContext(string sessionId)
        {
            var item = memoryCache.GetCacheItem(sessionId);
            if (item == null)
            {
                throw new InvalidRequestException { Why = "Wrong sessionId" };
            }
            return (DataReaderContext)item.Value;
        }

        /// <summary>
        /// The context gets only the token. The source itself is captured by the removal callback,
        /// which is where it is cancelled and disposed.
        /// </summary>
        private DataReaderContext CreateContext(string sessionId, string provider, string table, CancellationTokenSource cts, IReadOnlyDictionary<string,object> logContext)
        {
            // Create context.
            var context = new DataReaderContext(sessionId, provider, table, cts.Token, logContext);

            // Add the item to cache with cleanup handler.
            var policy = new CacheItemPolicy
            {
                SlidingExpiration = TimeSpan.FromMinutes(Settings.SessionTimeout),
                RemovedCallback = args =>
                {
                    var dataReaderContext = (DataReaderContext)args.CacheItem.Value;
                    LogContextUtil.SetSucceded();
                
                    log.InfoFormat($"ThriftServer - session= {args.CacheItem.Key} ended, provider= {dataReaderContext.Provider}");

                    EtwTracer.Log.ConnectorOpenStop(args.CacheItem.Key, dataReaderContext.Provider, dataReaderContext.Table);
                    // Cancels only a reader that has not completed and is not already cancelled,
                    // so an early close or a timeout stops the background read.
                    if (!dataReaderContext.IsCompleted && !cts.IsCancellationRequested)
                    {
                        cts.Cancel(true);
                    }
                    dataReaderContext.SafeDispose();
                    cts.SafeDispose();
                    // A ThreadLocal write, so this clears the slot only for the thread running the
                    // callback.
                    sessionThreadLocal.Value = null;
                }
            };
            memoryCache.Add(new CacheItem(sessionId, context), policy);

            // Return context.
            return context;
        }

        /// <summary>
        /// The reader is opened before the context is cached, so a failed open leaves no session
        /// entry behind. The failure is logged, the context disposed and the error rethrown as
        /// InvalidRequestException.
        /// </summary>
        private void CreateMetadataContext(string sessionId, string provider, ConnectionParameters connectionParameters, IReadOnlyDictionary<string, object> logContext)
        {
            // Create context.
            var metaReader = factory.CreateMetadataReader(provider);
            var metaContext = new MetadataContext(sessionId, provider, metaReader, logContext);

            // Open metadata.
            try
            {
                metaReader.OpenMetadata(ParameterConvert.ToBase(connectionParameters));
            }
            catch (Exception ex)
            {
                log.Warn($"ThriftServer - Error openning connection for metadata connector {provider}");
                log.Warn($"ThriftServer - Error message : {ex.Message}");
                log.Warn($"ThriftServer - Error details : {ex.StackTrace}");
                LogContextUtil.SetFailed();
                metaContext.SafeDispose();
                CloseConnection(sessionId);
                throw new InvalidRequestException(ex.Message) { Trace = ex.StackTrace };
            }

            // Add the item to cache with cleanup handler.
            var policy = new CacheItemPolicy
            {
                SlidingExpiration = TimeSpan.FromMinutes(Settings.SessionTimeout),
                RemovedCallback = args =>
                {
                    // Same cleanup as for data sessions but without a token to cancel: mark
                    // success, log, dispose the context, clear this thread's slot.
                    LogContextUtil.SetSucceded();
                    log.InfoFormat("ThriftServer - session {0} ended", args.CacheItem.Key);
                    ((MetadataContext)args.CacheItem.Value).SafeDispose();
                    sessionThreadLocal.Value = null;
                }
            };
            memoryCache.Add(new CacheItem(sessionId, metaContext), policy);
        }

        /// <summary>
        /// The as-cast makes missing, expired and data-session ids all fail with the same "possibly
        /// session timeout" error.
        /// </summary>
        private MetadataContext GetMetadataContext(string sessionId)
        {

            var context = memoryCache.GetCacheItem(sessionId)?.Value as MetadataContext;
            if (context == null)
            {
                throw new InvalidRequestException { Why = "Wrong sessionId. Possibly session timeout." };
            }
            return context;
        }

        /// <summary>
        /// Builds the fields attached to every log line of the session and installs them as the
        /// current log context. A missing ProviderType becomes an empty provider. Data sessions add
        /// the table name and SQL; metadata sessions add only the action name.
        /// </summary>
        private Map<string, object> CreateLogContext(string sessionId, ConnectionParameters connectionParameters, EtlQuery query = null)
        {
            var providerConnectorId = connectionParameters.Parameters.TryGetValue(providerType).IfNone(string.Empty);
            var logContext = new Dictionary<string, object>
            {
                { "provider", providerConnectorId },
                { "fwApiVersion", ApiVersionManager.GetApiVersion().ToString() },
                { "connectorVersion", factory.GetConnectorInfo(providerConnectorId).ConnectorAssemblyInfo.Version.ToString() },
                { "fenbenoVersion", ApiVersionManager.GetProductVersion().ToString() },
                { "actionId", sessionId },
                { "actionStatus", ActionState.Starting.ToString() }
            };

            if (query != null)
            {
                logContext.Add("queryType", "sql");
                logContext.Add("actionName", "GetData");
                logContext.Add("tableName", query.Table);
                logContext.Add("query", query.SqlExpression);
            }

            else
            {
                logContext.Add("actionName", "GetMetadata");
            }
            // Frozen into an immutable map before being installed. The same map is returned and
            // later given to the context as a read-only dictionary.
            var logMap = Map.Freeze(logContext);
            LogContextUtil.InitLogContext(logMap);
            return logMap;
        }

        /// <summary>
        /// Error callback of a data reader. It keeps the latest exception for the session,
        /// overwriting an earlier one, then marks the action failed and closes the session.
        /// </summary>
        private void StoreLastException(string sessionId, Exception ex)
        {
            var sessionIdKey = $"ex/{sessionId}";
            var item = memoryCache.GetCacheItem(sessionIdKey);
            if (item == null)
            {
                // Store exception for two minutes.
                var policy = new CacheItemPolicy
                {
                    AbsoluteExpiration = DateTimeOffset.Now + TimeSpan.FromMinutes(2)
                };
                // The expiry is absolute, so the entry disappears two minutes after it was stored
                // even if no read comes to collect it.
                memoryCache.Add(new CacheItem(sessionIdKey, ex), policy);
            }
            else
            {
                item.Value = ex;
            }

            // Close connection.
            LogContextUtil.SetFailed();
            CloseConnection(sessionId);
        }

        private Exception GetLastException(string sessionId)
        {
            // Returns the innermost exception of the stored chain and removes the entry, so a
            // second call for the same session returns null. For example, an AggregateException
            // wrapping an IOException yields the IOException.
            var sessionIdKey = $"ex/{sessionId}";
            var ex = memoryCache[sessionIdKey] as Exception;
            if (ex == null)
            {
                return null;
            }

            while (ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            // Remove exception.
            memoryCache.Remove(sessionIdKey);
            return ex;
        }

        /// <summary>
        /// Marks the action in process, logs, resolves the session's metadata reader and runs the
        /// delegate. On failure, if this thread's session slot is empty, it returns default(T),
        /// which is null for every result type used here. Otherwise the action is marked failed,
        /// and the error is rethrown as InvalidRequestException, with an existing one passed
        /// through as is.
        /// </summary>
        private T SafeExecute<T>(string sessionId, string message, Func<AppDomainConnector.DataConnectorWrapper, T> execute)
        {
            LogContextUtil.SetInProcess();
            log.Info(message);
            try
            {
                var meta = GetMetadataContext(sessionId).MetaReader;
                return execute(meta);
            }
            catch (InvalidRequestException)
            {
                if (sessionThreadLocal.Value == null)
                {
                    return default(T);
                }

                LogContextUtil.SetFailed();
                throw;
            }
            catch (Exception ex)
            {
                if (sessionThreadLocal.Value == null)
                {
                    return default(T);
                }

                LogContextUtil.SetFailed();
                throw new InvalidRequestException(ex.Message) { Trace = ex.StackTrace };
            }
        }

        /// <summary>
        /// Wires one handler instance into both the Thrift processor and the server's event
        /// handler, and gives the factory a reference back to it. Transport and protocol come from
        /// settings. An unrecognised value throws NotSupportedException before the server is built,
        /// and the chosen transport is also handed out through the out parameter.
        /// </summary>
        internal static TServer CreateServer(DataConnectorFactoryBase factory, out TServerTransport serverTransport)
        {
            var serverHandler = new ThriftServer(factory);
            factory.ThriftServer = serverHandler;
            var service = new Processor(serverHandler);

            switch (Settings.Transport)
            {
                case Base.ServerTransport.Tcp:
                    serverTransport = new TServerSocket(Settings.Port);
                    break;
                case Base.ServerTransport.Pipes:
                    serverTransport = new TNamedPipeServerTransport(Settings.PipeName);
                    break;
                case Base.ServerTransport.Tls:
                    var serverCertificate = PrepareCertificate();
                    RemoteCertificateValidationCallback clientCertValidation = (sender, cert, chain, sslPolicyErrors) => true;
                    serverTransport = new TTLSServerSocket(Settings.Port, clientTimeout: 0, useBufferedSockets: false, certificate: serverCertificate, clientCertValidator: clientCertValidation, localCertificateSelectionCallback: null);
                    break;
                default:
                    throw new NotSupportedException($"Transport {Settings.Transport} is not supported.");
            }

            // Server-level errors go both to standard error and to the log.
            var logDelegate = new TServer.LogDelegate(s =>
            {
                Console.Error.WriteLine(s);
                log.Warn(s);
            });

            TProtocolFactory protocolFactory;
            switch (Settings.Protocol)
            {
                case Base.ServerProtocol.Compact:
                    protocolFactory = new TCompactProtocol.Factory();
                    break;
                case Base.ServerProtocol.Binary:
                    protocolFactory = new TBinaryProtocol.Factory();
                    break;
                default:
                    throw new NotSupportedException($"Protocol {Settings.Protocol} is not supported.");
            }

            var server = new TThreadPoolServer(service, serverTransport, new TTransportFactory(), new TTransportFactory(), protocolFactory, protocolFactory, 10, 100, logDelegate);
            server.setEventHandler(serverHandler);

            return server;
        }

        public void preServe()
        {
        }

        /// <summary>
        /// No per-connection state object is kept; the thread-local session slot stands in for it.
        /// </summary>
        public object createContext(TProtocol input, TProtocol output)
        {
            log.Debug("Thrift server: opened network connection");
            return null;
        }

        /// <summary>
        /// Runs when a client connection ends. It closes the session this thread remembers, if any,
        /// and cleans up the log context. IsValueCreated is checked first so that no value is
        /// created just to test it.
        /// </summary>
        public void deleteContext(object serverContext, TProtocol input, TProtocol output)
        {
            if (sessionThreadLocal.IsValueCreated && sessionThreadLocal.Value != null)
            {
                CloseConnection(sessionThreadLocal.Value);
            }
            LogContextUtil.Cleanup();
            log.Debug("Thrift server: closed network connection");
        }

        public void processContext(object serverContext, TTransport transport)
        {
        }

        /// <summary>
        /// A configured thumbprint takes precedence and picks a certificate from the store.
        /// Otherwise a file under the server's root folder is loaded, opened with the MD5 hex of
        /// the configured password, and a missing file stops startup.
        /// </summary>
        private static X509Certificate2 PrepareCertificate()
        {
            if (!string.IsNullOrWhiteSpace(Settings.CertificateThumbprint))
            {
                return ReadCertificateFromStore(Settings.CertificateThumbprint);
            }

            var certificatePath = Path.Combine(ServerContext.Current.RootFolder, Settings.CertificateFileName);
            if (!File.Exists(certificatePath))
            {
                throw new Exception("Could not start server in tls mode - certificate was not found on file system.");
            }

            return new X509Certificate2(certificatePath, CreateMD5(Settings.CertificatePassword));
        }

        private static X509Certificate2 ReadCertificateFromStore(string certificateThumbprint)
        {
            // Keeps only letters and digits, so a thumbprint written as "AB CD:12" becomes
            // "ABCD12".
            string thumbprint = new string(certificateThumbprint.Where(c => char.IsLetterOrDigit(c)).ToArray());
            log.Debug($"Searching for certificate with thumbprint {thumbprint}");
            X509Store store = null;
            try
            {
                store = new X509Store(StoreName.My,Settings.CertificateStoreLocation);
                store.Open(OpenFlags.ReadOnly);
                // validOnly is true, so only certificates that pass chain validation are returned,
                // and the first match is used.
                X509Certificate2Collection col = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, true);
                if (col.Count > 0)
                {
                    log.Debug($"certificate with thumbprint {thumbprint} found.");
                    return col[0];
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                throw;
            }
            finally { if (store != null) { store.Close(); } }
            // Reached only when the search ran but found nothing; by then the finally block has
            // already closed the store.
            var message = $"Could not find certificate with thumbprint {thumbprint}";
            log.Error(message);
            throw new Exception(message);
        }

        /// <summary>
        /// Encodes the input as ASCII, where characters outside it become '?'. It hashes the bytes
        /// and writes each one as two uppercase hex digits, always giving 32 characters. A null
        /// input throws from GetBytes.
        /// </summary>
        private static string CreateMD5(string input)
        {
            // Use input string to calculate MD5 hash
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }
    }
}
