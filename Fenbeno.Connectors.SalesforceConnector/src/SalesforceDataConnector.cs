/*
 * Connects to Salesforce through the Devart provider and serves both metadata and row reads from
 * one connection field. OpenMetadata and OpenQuery each call OpenConnection, which validates the
 * parameters, builds a connection string and opens the connection. The metadata calls then run
 * commands on that connection. OpenQuery stores a reader, either a SalesforceCustomQueryReader for
 * custom SQL or a plain reader over builder SQL, after which Read and GetValues walk its rows
 * through a shared buffer. Errors are logged and rethrown as plain Exceptions that carry only the
 * original message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Devart.Data.Salesforce;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Base.Utils;

namespace Fenbeno.Connectors.SalesforceConnector
{
    /// <summary>
    /// Provides data retrieval from Salesforce
    /// </summary>
    public class SalesforceDataConnector : IConnectorDataReader
    {
        static SalesforceDataConnector()
        {
            // The static constructor sets the process-wide ServicePointManager protocols to TLS
            // 1.0, 1.1 and 1.2 before this type is first used, which affects every connection in
            // the AppDomain.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
        }
        
        private const string databaseName = "Salesforce";
        private const string tableType = "TABLE";
        
        /// <summary>
        /// Lets Close run its release steps only once, so calling Close and then Dispose, or
        /// calling either twice, is harmless.
        /// </summary>
        private bool isClosed;
        /// <summary>
        /// Stays null until OpenConnection succeeds, so every metadata and query method needs an
        /// Open call first.
        /// </summary>
        private SalesforceConnection connection;
        private IDataReader reader;
        /// <summary>
        /// Sized to the query's column count in OpenQuery and returned as-is by GetValues.
        /// </summary>
        private object[] values;

        public SalesforceDataConnector()
        {
            isClosed = false;
        }

        public Dictionary<string, string> GetConnectorDetails()
        {
            return null;
        }

        public void OpenMetadata(ConnectionParameters cp)
        {
            OpenConnection(cp);
        }

        public List<string> GetDatabaseNames()
        {
            SalesforceDataConnectorLogger.Info("GetDatabaseNames");
            // Always a single fixed name, regardless of the connection or account.
            return new List<string>{databaseName};
        }

        /// <summary>
        /// Lists queryable objects from SYS_TABLES. A row is kept only when its name is a string
        /// and CAN_QUERY is true, and a missing table type falls back to "TABLE". schemaName is not
        /// used.
        /// </summary>
        public List<TableSchema> GetAllTablesSchema(string schemaName)
        {
            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = SalesforceQueryBuilder.BuildAllTablesSchemaQuery();
                    command.Prepare();

                    using (var reader = command.ExecuteReader())
                    {
                        var values = new object[reader.FieldCount];
                        // Ordinals are resolved once by column name before the loop, so the column
                        // order of SYS_TABLES does not matter.
                        var tableNameOrdinal = reader.GetOrdinal(SalesforceSchemaColumn.TableName.ToUpperInvariant());
                        var tableTypeOrdinal = reader.GetOrdinal("TABLE_TYPE");
                        var canQueryOrdinal = reader.GetOrdinal("CAN_QUERY");

                        var tables = new List<TableSchema>();
                        while (reader.Read())
                        {
                            reader.GetValues(values);
                            var name = values[tableNameOrdinal] as string;
                            if (name != null && (bool) values[canQueryOrdinal])
                            {
                                tables.Add(new TableSchema
                                {
                                    TableName  = name,
                                    TableType  = values[tableTypeOrdinal] as string ?? SalesforceDataConnector.tableType
                                });
                            }
                        }
                        SalesforceDataConnectorLogger.Info("GetAllTablesSchema", $"{tables.Count} tables found.");
                        
                        return tables;
                    }
                }
            }
            catch (Exception ex)
            {
                SalesforceDataConnectorLogger.Error("GetAllTablesSchema", ex);
                // Callers receive only the message text in a new Exception; the original exception
                // and its stack go to the log.
                throw new Exception(ex.Message);
            }
        }

        private readonly List<string> execludedTables = new List<string>
        {
            "AccountContactRole",
            "ActivityHistory",
            "EmailStatus",
            "Name",
            "NotesAndAttachment",
            "OpenActivity",
            "Vote",
            "AccountFeed"
        };

        /// <summary>
        /// Builds the column list from a schema-only read, taken either of the table or, when sql
        /// is not blank, of that SQL text instead. When fetchRelations is set, it adds the
        /// relations in which this table is the parent. schemaName is not used.
        /// </summary>
        public TableSchema GetTableSchema(string schemaName, string tableName, string sql, bool fetchRelations)
        {
            if (string.IsNullOrEmpty(tableName))
            {
                throw new ArgumentException($"'{nameof(tableName)}' can't be empty.", nameof(tableName));
            }
            
            SalesforceDataConnectorLogger.Info("GetTableSchema", $"Retrieving schema for table '{tableName}'.");
            
            var table = new TableSchema
            {
                TableName = tableName,
                TableType = SalesforceDataConnector.tableType,
                Columns = new List<ColumnSchema>()
            };
            
            try
            {
                DataTable schemaTable;
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = SalesforceQueryBuilder.BuildSchemaQuery(tableName, sql);
                    command.Prepare();
                    // SchemaOnly asks only for column metadata; without custom SQL, the command is
                    // the builder's "SELECT * FROM "table" LIMIT 10".
                    using (var reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
                    {
                        schemaTable = reader.GetSchemaTable();
                    }
                }
                
                // A schema with no columns is treated as a failure rather than an empty table.
                if (schemaTable == null || schemaTable.Rows.Count == 0)
                {
                    throw new Exception("Couldn't retrieve table schema.");
                }
            
                // Columns are sorted by native ordinal so that ColumnOrder matches list position,
                // which SalesforceCustomQueryReader relies on. Precision and scale become 0 when
                // the schema cell is DBNull.
                table.Columns.AddRange(
                    schemaTable.Rows.Cast<DataRow>()
                        .Select(row => new
                        {
                            row,
                            order = (int) row[SchemaTableColumn.ColumnOrdinal]
                        })
                        .OrderBy(c => c.order)
                        .Select(c => new ColumnSchema
                        {
                            ColumnName      = (string) c.row[SchemaTableColumn.ColumnName],
                            ColumnOrder     = c.order,
                            DbType          = ((Type) c.row[SchemaTableColumn.DataType]).ToSqlDbType(),
                            Size            = (int) c.row[SchemaTableColumn.ColumnSize],
                            Precision = Convert.ToInt32(SalesforceDataConnector.ValOrDefault(c.row, SchemaTableColumn.NumericPrecision, 0)),
                            Scale     = Convert.ToInt32(SalesforceDataConnector.ValOrDefault(c.row, SchemaTableColumn.NumericScale, 0))
                        })
                );

                SalesforceDataConnectorLogger.Info("GetTableSchema", $"{table.Columns.Count} columns found.");

                if (!fetchRelations)
                {
                    return table;
                }
                
                DataTable relations;
                // Fetches the constraint rows whose related object is this table through a data
                // adapter.
                using (var adapter = new SalesforceDataAdapter(SalesforceQueryBuilder.BuildRelationsQuery(tableName), connection))
                {
                    var ds = new DataSet();
                    adapter.Fill(ds);
                    // An empty DataSet leaves Relations null, as it is when fetchRelations is
                    // false.
                    if (ds.Tables.Count == 0)
                    {
                        return table;
                    }
                    relations = ds.Tables[0];
                }
                
                table.Relations = new List<TableRelation>();
                // Groups the rows by referring table. The pair's Key list collects RELATED_FIELD
                // values (the parent side) and its Value list collects FIELD values (the child
                // side), appended in the same order so their positions correspond. For example,
                // rows (Id, Contact, AccountId) and (Id, Opportunity, AccountId) for Account yield
                // two relations: Account to Contact and Account to Opportunity, each with [Id]
                // paired to [AccountId].
                var tableRelations = new Dictionary<string, KeyValuePair<List<string>, List<string>>>();
                for (var i = 0; i < relations.Rows.Count; i++)
                {
                    var row = relations.Rows[i];
                    var relatedField = (string)row[SalesforceSchemaColumn.RelatedField.ToUpperInvariant()];
                    var field = (string)row[SalesforceSchemaColumn.Field.ToUpperInvariant()];
                    var relatedTable = (string)row[SalesforceSchemaColumn.TableName.ToUpperInvariant()];
                    // Self-references are skipped. The comparison is ordinal and case-sensitive.
                    if (relatedTable != tableName)
                    {
                        if (!tableRelations.ContainsKey(relatedTable))
                        {
                            tableRelations.Add(relatedTable, new KeyValuePair<List<string>, List<string>>(new List<string>(),
                                new List<string>()));
                        }

                        tableRelations[relatedTable].Key.Add(relatedField);
                        tableRelations[relatedTable].Value.Add(field);
                    }
                    
                }

                foreach (var tableRelation in tableRelations)
                {
                    table.Relations.Add(new TableRelation
                    {
                        ParentTable = tableName,
                        ChildTable = tableRelation.Key,
                        ParentColumns = tableRelation.Value.Key,
                        ChildColumns = tableRelation.Value.Value
                    });
                }
            }
            catch (Exception ex)
            {
                SalesforceDataConnectorLogger.Error("GetTableSchema", ex);
                throw new Exception(ex.Message);
            }
            return table;
        }

        /// <summary>
        /// Returns an open reader over the shared connection, limited to rowCount rows by the
        /// builder. The caller must dispose it.
        /// </summary>
        public IDataReader GetPreviewData(Query query, int rowCount)
        {
            SalesforceDataConnectorLogger.Info("GetPreviewData");
            
            try
            {
                if (query == null)
                {
                    throw new ArgumentException("Query can't be null.", nameof(query));
                }
                
                var sql = SalesforceQueryBuilder.BuildPreviewQuery(query, rowCount);
                return ExecuteReader(sql);
            }
            catch (Exception ex)
            {
                SalesforceDataConnectorLogger.Error("GetPreviewData", ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Opens a connection for the read. Non-empty custom SQL goes through
        /// SalesforceCustomQueryReader so ordinals follow the query's column order, while builder
        /// SQL already selects columns in that order and can use the native reader directly.
        /// </summary>
        public void OpenQuery(ConnectionParameters cp, Query query)
        {
            try
            {
                if (query == null)
                {
                    throw new ArgumentException("Query can't be null.", nameof(query));
                }
                
                OpenConnection(cp);
                reader = !string.IsNullOrEmpty(query.SqlExpression) ? 
                    new SalesforceCustomQueryReader(connection, query) :
                    ExecuteReader(SalesforceQueryBuilder.BuildQuery(query));
                values = new object[query.Columns.Count];
            }
            catch (Exception ex)
            {
                SalesforceDataConnectorLogger.Error("OpenQuery", ex);
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Both Read and GetValues require a successful OpenQuery, because reader is null until
        /// then.
        /// </summary>
        public bool Read() => reader.Read();

        /// <summary>
        /// The same array is returned for every row and overwritten by the next call, so a caller
        /// that keeps rows must copy them.
        /// </summary>
        public object[] GetValues()
        {
            reader.GetValues(values);
            return values;
        }

        /// <summary>
        /// Releases the reader before the connection it reads from. The connection closed here may
        /// have been opened by either OpenMetadata or OpenQuery.
        /// </summary>
        public void Close()
        {
            if (isClosed)
            {
                return;
            }

            reader?.Close();
            reader?.Dispose();
            connection?.Close();
            connection?.Dispose();
            isClosed = true;
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Requires the Server, UserName and Password parameters plus ParametersJson containing a
        /// dToken value. Any missing one throws before anything is opened, and each successful call
        /// replaces the connection field with a new, opened connection.
        /// </summary>
        private void OpenConnection(ConnectionParameters cp)
        {
            try
            {
                if (cp?.Parameters == null || cp.Parameters.Count == 0)
                {
                    throw new Exception("Connection parameters not provided.");
                }

                if (!cp.Parameters.TryGetValue("Server", out var server))
                {
                    throw new Exception("Server address not provided.");
                }
                // A server value of "salesforce", in any letter case, is replaced with the default
                // login host; any other value is used unchanged.
                if (server.Equals("salesforce", StringComparison.OrdinalIgnoreCase))
                {
                    server = "login.salesforce.com";
                }

                if (!cp.Parameters.TryGetValue("UserName", out var userName))
                {
                    throw new Exception("Username not provided.");
                }

                if (!cp.Parameters.TryGetValue("Password", out var password))
                {
                    throw new Exception("Password not provided.");
                }

                // The security token comes in ParametersJson; without it, or with a blank one, no
                // connection can be opened.
                if (cp.Parameters.TryGetValue("ParametersJson", out var parametersJson))
                {
                    if (string.IsNullOrWhiteSpace(parametersJson))
                    {
                        throw new Exception("Security token not provided.");
                    }
                    var parameters = JsonParamsExtractor.Deserialize(parametersJson);
                    // The token is read from the deserialized JSON under the key dToken and must
                    // be a string for the cast below to succeed.
                    if (!parameters.TryGetValue("dToken", out var token))
                    {
                        throw new Exception("Security token not provided.");
                    }

                    var securityToken = (string) token;
                    SalesforceDataConnectorLogger.Info("OpenQuery", $"Establishing connection with '{server}'.");
                    var connectionString = new SalesforceConnectionStringBuilder
                    {
                        Host = server,
                        UserId = userName,
                        Password = password,
                        SecurityToken = securityToken,
                        SystemObjects = true,
                        BatchSize =  2000,
                        ConnectionTimeout = 0
                    };

                    connection = new SalesforceConnection(connectionString.ToString());
                    connection.Open();
                }
                else
                {
                    throw new Exception("Security token not provided.");
                }
            }
            catch (SalesforceException ex)
            {
                // Provider exceptions are rethrown as plain Exceptions carrying only their
                // message; all other exceptions are rethrown unchanged with their stack.
                SalesforceDataConnectorLogger.Error("OpenConnection", ex);
                throw new Exception(ex.Message);
            }
            catch (Exception ex)
            {
                SalesforceDataConnectorLogger.Error("OpenConnection", ex);
                throw;
            }
        }

        /// <summary>
        /// Runs sql on the current connection and hands the open reader to the caller, who owns it
        /// from then on.
        /// </summary>
        private IDataReader ExecuteReader(string sql)
        {
            SalesforceDataConnectorLogger.Info("ExecuteReader", $"Query: '{sql}'.");
            
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Prepare();
            return command.ExecuteReader();           
        }

        /// <summary>
        /// Returns the fallback when the cell is DBNull; for example, a column with no
        /// NumericPrecision yields 0.
        /// </summary>
        private static object ValOrDefault(DataRow row, string colName, object value) => !row.IsNull(colName) ? row[colName] : value;
    }
}
