using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Base.Logging;
using Fenbeno.Connectors.Container.Server.AppDomainConnector.Exceptions;
using log4net;

namespace Fenbeno.Connectors.Container.Server.AppDomainConnector
{
    /// <summary>
    /// The connector's side of its AppDomain: DataConnectorWrapper creates it there and calls it through remoting.
    /// It creates the connector from the descriptor's factory (IConnectorDescriptorProvider), opens it for a query or
    /// for metadata, and turns the rows it reads into data blocks of about BufferSize bytes.
    /// </summary>
    public class DataConnectorProxy : MarshalByRefObject, IDisposable
    {
        public const int BufferSize = 1024 * 1024;

        private static readonly ILog log = LogManager.GetLogger(typeof(DataConnectorProxy).FullName);

        private IConnectorDataReader connector;
        private Query query;
        private List<ColumnSchema> columns;
        private MemoryStream stream;
        private DataBlockWriter writer;
        private bool endOfData;
        private long totalRows;
        private IDictionary<string, object> logHeaders;

        /// <summary>
        /// The domain is unloaded when its session ends, so the proxy lives as long as the domain.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void SetLogHeaders(IDictionary<string, string> headers)
        {
            logHeaders = headers?.ToDictionary(pair => pair.Key, pair => (object) pair.Value);
        }

        public void LoadAssembly(string assemblyName)
        {
            Assembly.Load(assemblyName);
        }

        public void OpenQuery(ConnectorDescriptor descriptor, ConnectionParameters parameters, Query qry)
        {
            log.Info($"Opening {descriptor.Provider} for table {qry.Table}", logHeaders);
            connector = CreateConnector(descriptor);
            CrossDomain(() => connector.OpenQuery(parameters, qry));
            query = qry;
        }

        public void OpenMetadata(ConnectorDescriptor descriptor, ConnectionParameters parameters)
        {
            log.Info($"Opening {descriptor.Provider} for metadata", logHeaders);
            connector = CreateConnector(descriptor);
            CrossDomain(() => connector.OpenMetadata(parameters));
        }

        public Dictionary<string, string> GetConnectorDetails() => connector.GetConnectorDetails();

        public List<string> GetDatabaseNames() => connector.GetDatabaseNames();

        public List<TableSchema> GetAllTablesSchema(string schemaName) => connector.GetAllTablesSchema(schemaName);

        public TableSchema GetTableSchema(string schemaName, string tableName, string sql, bool fetchRelations)
        {
            return connector.GetTableSchema(schemaName, tableName, sql, fetchRelations);
        }

        /// <summary>
        /// At most rowCount rows of the connector's preview, as one block standing alone in the given serialization;
        /// the columns are the preview reader's.
        /// </summary>
        public byte[] GetPreviewData(Query previewQuery, int rowCount, ServerBinarySerialization serialization)
        {
            using (var reader = connector.GetPreviewData(previewQuery, rowCount))
            {
                var previewColumns = Enumerable.Range(0, reader.FieldCount).Select(i => new ColumnSchema
                {
                    ColumnName = reader.GetName(i),
                    ColumnOrder = i,
                    DbType = reader.GetFieldType(i).ToSqlDbType()
                }).ToList();
                var output = new MemoryStream();
                using (var block = DataBlockWriter.Create(serialization, previewQuery.Table, previewColumns, output))
                {
                    var values = new object[reader.FieldCount];
                    for (var row = 0; row < rowCount && reader.Read(); row++)
                    {
                        reader.GetValues(values);
                        block.Write(values);
                    }
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// The next data block, or null after the last one. Chunked: every block is a whole serialization of its
        /// rows; otherwise the blocks are one serialization cut in pieces.
        /// </summary>
        public ReadDataResult ReadBuffer(ServerBinarySerialization serialization, bool chunked)
        {
            var rows = 0;
            while (!endOfData && (writer == null || stream.Length < BufferSize))
            {
                endOfData = !connector.Read();
                var values = endOfData ? null : connector.GetValues();
                if (writer == null)
                {
                    // Without columns in the query, the first row gives them: Column1..N, typed by their values.
                    columns = columns ?? (query.Columns.Count > 0
                        ? query.Columns
                        : (values ?? new object[0]).Select((value, i) => new ColumnSchema {ColumnName = $"Column{i + 1}", ColumnOrder = i, DbType = value?.GetType().ToSqlDbType() ?? SqlDbType.Variant}).ToList());
                    stream = new MemoryStream();
                    writer = DataBlockWriter.Create(serialization, query.Table, columns, stream);
                }
                if (values != null)
                {
                    writer.Write(values);
                    rows++;
                }
            }

            if (writer == null)
            {
                return null;
            }
            if (endOfData || chunked)
            {
                writer.Dispose();
                writer = null;
            }
            else
            {
                writer.Flush();
            }

            // A block still open goes on in the same stream from its start; an ended one may have closed it.
            var buffer = stream.ToArray();
            if (writer != null)
            {
                stream.SetLength(0);
            }
            totalRows += rows;
            return new ReadDataResult(buffer, new BufferStatistics(rows == 0 ? 0 : buffer.Length / rows, rows, totalRows));
        }

        public void TestConnection(ConnectorDescriptor descriptor, ConnectionParameters parameters)
        {
            LiveExtension(descriptor).TestConnection(parameters);
        }

        public string GetManifest(ConnectorDescriptor descriptor)
        {
            return LiveExtension(descriptor).GetManifest();
        }

        public long Count(ConnectorDescriptor descriptor, ConnectionParameters parameters, Query qry)
        {
            return LiveExtension(descriptor).Count(parameters, qry);
        }

        public void Dispose()
        {
            writer.SafeDispose();
            connector.SafeDispose();
            connector = null;
        }

        /// <summary>
        /// A connector opening (signing in through its own libraries) may fail with their exception types, which the
        /// server's domain can't load: the failure crosses as a RegistryException (type name, message, stack kept).
        /// </summary>
        private static void CrossDomain(Action open)
        {
            try
            {
                open();
            }
            catch (Exception ex)
            {
                throw new RegistryException(ex);
            }
        }

        private IConnectorDataReader CreateConnector(ConnectorDescriptor descriptor)
        {
            var provider = (IConnectorDescriptorProvider) Activator.CreateInstance(Type.GetType(descriptor.FactoryTypeName, true));
            return provider.CreateConnector();
        }

        private IConnectorLiveExtension LiveExtension(ConnectorDescriptor descriptor)
        {
            connector = connector ?? CreateConnector(descriptor);
            return connector as IConnectorLiveExtension ?? throw new NotSupportedException("Not supported.");
        }
    }
}
