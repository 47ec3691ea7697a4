/*
 * Adapts a Splunk service to the connector framework's reader interface. OpenMetadata and
 * OpenQuery both build a new SplunkService from the connection parameters, so either must be
 * called before the schema, preview or database-name methods. OpenQuery also keeps the
 * SplunkDataReader that Read, GetValues and Close then use. Each service call runs synchronously
 * by blocking on its task. Failures are logged and rethrown unchanged.
 */
using Fenbeno.Connectors.Base;
using System.Collections.Generic;
using System;
using System.Data;

namespace Fenbeno.Connectors.SplunkConnector
{
    public class SplunkDataConnector : IConnectorDataReader
    {
        /// <summary>
        /// Set only by OpenConnection and replaced on every OpenMetadata or OpenQuery call.
        /// </summary>
        private SplunkService             service;
        /// <summary>
        /// Set only by OpenQuery, so Read and GetValues need a successful OpenQuery first.
        /// </summary>
        private SplunkDataReader          reader;

        public Dictionary<string, string> GetConnectorDetails()
        {
            return null;
        }

        public void OpenMetadata(ConnectionParameters cp)
        {
            OpenConnection(cp);
        }

        /// <summary>
        /// Reports exactly one name, the server of the current service.
        /// </summary>
        public List<string> GetDatabaseNames()
        {
            return new List<string> { service.Server };
        }

        /// <summary>
        /// The returned reader is not stored in the reader field, so Close and Dispose here leave
        /// it open; the caller closes it.
        /// </summary>
        public IDataReader GetPreviewData(Query query, int rowCount)
        {
            if (query == null)
            {
                throw new ArgumentException($"'{nameof(query)}' can't be null.", nameof(query));
            }

            SplunkDataConnectorLogger.log.Info(SplunkDataConnectorLogger.Format(
                nameof(GetPreviewData),
                $"Retrieving preview data for the report '{query.Table}'."));

            try
            {
                // Blocks the calling thread until the task ends; ConfigureAwait(false) lets the
                // continuation run without the caller's context.
                return service.GetDataReader(query, rowCount).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                SplunkDataConnectorLogger.log.Error(SplunkDataConnectorLogger.Format(nameof(GetPreviewData)), ex);
                throw;
            }
        }

        public List<TableSchema> GetAllTablesSchema(string schemaName)
        {
            SplunkDataConnectorLogger.log.Info(SplunkDataConnectorLogger.Format(nameof(GetAllTablesSchema)));

            try
            {
                return service.GetAllTablesSchema().ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                SplunkDataConnectorLogger.log.Error(SplunkDataConnectorLogger.Format(nameof(GetAllTablesSchema)), ex);
                throw;
            }
        }

        /// <summary>
        /// tableName is the report name, as the log message shows; an empty or null name fails
        /// before any service call.
        /// </summary>
        public TableSchema GetTableSchema(string schemaName, string tableName, string sql, bool fetchRelations)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentException($"'{nameof(tableName)}' can't be empty.", nameof(tableName));
            }

            SplunkDataConnectorLogger.log.Info(SplunkDataConnectorLogger.Format(
                nameof(GetTableSchema),
                $"Retrieving schema for the report '{tableName}'."));

            try
            {
                return service.GetTableSchema(tableName).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                SplunkDataConnectorLogger.log.Error(SplunkDataConnectorLogger.Format(nameof(GetTableSchema)), ex);
                throw;
            }
        }

        public void OpenQuery(ConnectionParameters cp, Query query)
        {
            if (query == null)
            {
                throw new ArgumentException($"'{nameof(query)}' can't be null.", nameof(query));
            }

            SplunkDataConnectorLogger.log.Info(SplunkDataConnectorLogger.Format(
                nameof(OpenQuery),
                $"Proccessing report '{query.Table}'."));

            try
            {
                // A query always opens its own service from cp, even after OpenMetadata.
                OpenConnection(cp);

                // The as cast yields null when the service returns any other IDataReader type,
                // which the check below turns into an exception.
                reader = service.GetDataReader(query, 0).ConfigureAwait(false).GetAwaiter().GetResult() as SplunkDataReader;

                if (reader == null)
                {
                    throw new Exception("Reader not initialized.");
                }
            }
            catch (Exception ex)
            {
                SplunkDataConnectorLogger.log.Error(SplunkDataConnectorLogger.Format(nameof(OpenQuery)), ex);
                throw;
            }
        }

        public bool Read()
        {
            return reader.Read();
        }

        public object[] GetValues()
        {
            // Returns the reader's shared row buffer, whose contents change on the next Read.
            return reader.GetValues();
        }

        public void Close()
        {
            reader?.Close();
        }

        /// <summary>
        /// Closes the query reader only if it exists and is still open.
        /// </summary>
        public void Dispose()
        {
            if (reader != null && !reader.IsClosed)
            {
                Close();
            }
        }

        /// <summary>
        /// Rejects a null parameter object or a null Parameters dictionary before building the
        /// service.
        /// </summary>
        private void OpenConnection(ConnectionParameters connectionParameters)
        {
            if (connectionParameters == null)
            {
                throw new ArgumentNullException(nameof(connectionParameters));
            }

            if (connectionParameters.Parameters == null)
            {
                throw new ArgumentNullException(nameof(connectionParameters.Parameters));
            }

            service = new SplunkService(connectionParameters.Parameters);
        }
    }
}
