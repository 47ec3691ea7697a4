/*
 * Reads one query's data from a connector and pushes each buffer into the session's BufferQueue
 * for consumers. The constructor creates the connector through the factory and opens the query
 * immediately, so setup failures reach the caller before Execute runs. Execute then loops over
 * ReadData until the connector reports no more data. Cancellation disposes the connector through a
 * token callback. Execute always disposes the connector and that registration when it ends, and it
 * reports errors through the handler instead of throwing them.
 */
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Base.Logging;
using log4net;
using Prism.ETL.Shared;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Collections.Generic;
using Avro;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Linq;
using Fenbeno.Connectors.Container.Server.AppDomainConnector;
using Fenbeno.Connectors.Container.Tracing;
using ConnectionParameters = Prism.ETL.Shared.ConnectionParameters;



namespace Fenbeno.Connectors.Container.Server
{
    public class DataReader
    {
        private readonly ILog log = LogManager.GetLogger(typeof(DataReader).FullName);

        private readonly DataConnectorWrapper connector;
        private readonly string provider;
        private readonly BufferQueue queue;
        private readonly Action<Exception> handleException;
        private readonly string tableName;
        private readonly string sessionId;
        private readonly CancellationTokenRegistration tokenRegistration;
        private readonly CancellationToken cancelToken;


        /// <summary>
        /// Immutable copy of the context's log values, installed on whichever other thread runs
        /// Execute.
        /// </summary>
        private readonly LanguageExt.Map<string, object> logContext;
        /// <summary>
        /// Thread that built the reader. Execute compares against it to decide whether the log
        /// context must be set up and cleaned up on its own thread.
        /// </summary>
        private readonly int mainThreaId;

        public DataReader(DataReaderContext ctx,
                          DataConnectorFactoryBase factory,
                          string provider,
                          ConnectionParameters parameters,
                          EtlQuery query,
                          Action<Exception> handleAction,
                          CancellationToken token)
        {

            handleException = handleAction;

            queue = ctx.BufferQueue;
            sessionId = ctx.SessionId;
            this.provider = provider;
            tableName = query.Table;
            cancelToken = token;
            // The context's dictionary is frozen again into a LanguageExt.Map for the reading thread.
            logContext = LanguageExt.Map.Freeze(ctx.LogContext.ToDictionary(pair => pair.Key, pair => pair.Value));

            mainThreaId = Thread.CurrentThread.ManagedThreadId;

            // Disposes the connector as soon as the token is cancelled, without waiting for the
            // loop in Execute to notice.
            tokenRegistration = token.Register(() =>
            {
                log.Debug("Closing DataConnectorWrapper ..");
                this.connector.SafeDispose();
                this.tokenRegistration.SafeDispose();
            });

            try
            {
                connector = factory.CreateConnector(provider);

                connector.OpenQuery(parameters.ToBase(), query.ToBase());
            }
            catch (Exception ex)
            {
                // The caller gets no reader to dispose, so the connector and registration are
                // released here before rethrowing with the original stack trace attached.
                connector.SafeDispose();
                tokenRegistration.SafeDispose();

                LogContextUtil.SetFailed();

                throw new InvalidRequestException(ex.Message)
                {
                    Trace = ex.StackTrace
                };
            }
        }

        public void Execute()
        {
            var currentThreadId = Thread.CurrentThread.ManagedThreadId;
            // On the constructing thread the log context is already present. On any other thread
            // it is installed here and removed in finally.
            if (currentThreadId != mainThreaId)
            {
                LogContextUtil.InitLogContext(logContext);
            }

            LogContextUtil.SetInProcess();

            var msg = $"DataReader {provider} - Start reading data from table {tableName}";
            this.log.Info(msg);
            EtwTracer.Log.DataReaderStart(sessionId, provider, tableName);

            ReadDataResult result = null;

            var maxRowSize = 0;
            try
            {
                var hasMoreData = true;
                var i = 0;
                while (hasMoreData)
                {
                    if (cancelToken.IsCancellationRequested)
                    {
                        msg = $"DataReader {provider} - data read from table {tableName} cancelled.";
                        this.log.Info(msg);
                        cancelToken.ThrowIfCancellationRequested();
                    }

                    // The buffer is enqueued even when this call returns false, so the last batch
                    // is kept.
                    hasMoreData = connector.ReadData(sessionId, out result);

                    queue.Enqueue(result.Buffer);

                    // Logs the first read and then every LogStep-th one. With LogStep 3, reads 0,
                    // 3 and 6 are logged.
                    if (i++ % Settings.LogStep == 0)
                    {
                        var logContext = new Dictionary<string, object>
                        {
                            ["rows"] = result.Stats.RowsInBuffer,
                            ["totalRows"] = result.Stats.TotalRows,
                            ["rowSize"] = result.Stats.RowSize
                        };

                        msg = $"DataReader {provider}, table {tableName}: " +
                              $"rows= {result.Stats.RowsInBuffer}, totalRows= {result.Stats.TotalRows}, rowsize = {result.Stats.RowSize}.";

                        log.Info(msg,logContext);
                        maxRowSize = Math.Max(result.Stats.RowSize, maxRowSize);
                    }

                }
                // The queue is marked complete only on success. On failure, handleException is
                // called instead.
                queue.CompleteAdding();
                LogContextUtil.SetSucceded();

                var summaryContext = new Dictionary<string, object>
                {
                    ["totalRows"] = result.Stats.TotalRows,
                    ["rowSize"] = result.Stats.RowSize
                };

                msg = $"DataReader {provider} - All data read from table {tableName}";
                log.Info(msg, summaryContext);
                EtwTracer.Log.DataReaderStop(sessionId, provider, tableName, msg);
            }
            catch (InvalidOperationException ex)
            {
                LogContextUtil.SetFailed();
                // During cancellation this exception is neither traced nor logged, but the handler
                // is still told.
                if (!cancelToken.IsCancellationRequested)
                {
                    EtwTracer.Log.DataReaderStop(sessionId, provider, tableName, $"DataReader {provider}, table {tableName} read error : {ex.Message}");
                    log.Warn(ex.StackTrace);
                }

                this.handleException.Invoke(ex);
            }
            catch(Exception ex)
            {
                // OperationCanceledException from the cancellation check arrives here, because it
                // is not an InvalidOperationException, and it is traced like any other error.
                LogContextUtil.SetFailed();
                EtwTracer.Log.DataReaderStop(sessionId, provider, tableName, $"DataReader {provider}, table {tableName} read error : {ex.Message}");
                log.Warn(ex.StackTrace);
                this.handleException.Invoke(ex);
            }
            finally
            {
                if (currentThreadId != mainThreaId)
                {
                    LogContextUtil.Cleanup();
                }

                // Runs on every outcome, so the connector is closed even when the handler itself
                // throws.
                connector.SafeDispose();
                tokenRegistration.SafeDispose();
            }

        }
    }
}
