using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Fenbeno.Connectors.Base;

namespace Server.Tests.Plugin
{
    /// <summary>
    /// Rows Id (long), Name (text), Price (double), At (timestamp), Note (text, null on odd rows) of table Items, as many
    /// as the parameter Rows says. Parameters: FailAt (Read throws at that row), UnloadMarker (a file that gets a line
    /// when the connector's AppDomain unloads), Password (TestConnection of TestLive wants "secret", and opening fails on
    /// another). An ApiVersion.txt beside the assembly overrides the API version it declares.
    /// </summary>
    public class RowsProvider : IConnectorDescriptorProvider
    {
#if LIVE
        private const string provider = "TestLive";
#else
        private const string provider = "TestRows";
#endif

        public ConnectorDescriptor GetConnectorDescriptor()
        {
            // The container loads plug-ins from shadow copies: the original folder is the code base's.
            var location = new Uri(typeof(RowsProvider).Assembly.CodeBase).LocalPath;
            var apiFile = Path.Combine(Path.GetDirectoryName(location), "ApiVersion.txt");
            var description = new Dictionary<string, string>
            {
                {"ApiVersion", File.Exists(apiFile) ? File.ReadAllText(apiFile).Trim() : FileVersionInfo.GetVersionInfo(location).FileVersion}
            };
#if LIVE
            description["IsLiveSupported"] = "true";
            description["IsCountableSupported"] = "true";
            var instance = new Dictionary<string, string> {{"DataBlockManagement", "1"}};
#else
            Dictionary<string, string> instance = null;
#endif
            return new ConnectorDescriptor(typeof(RowsConnector).AssemblyQualifiedName, provider, GetType().AssemblyQualifiedName,
                "Test", provider, GetType().Assembly.GetName().Version, description, instance);
        }

        public IConnectorDataReader CreateConnector() => new RowsConnector();
    }

    public class RowsConnector : IConnectorDataReader
#if LIVE
        , IConnectorLiveExtension
#endif
    {
        private Dictionary<string, string> parameters;
        private int row = -1;

        public static readonly TableSchema Items = new TableSchema
        {
            SchemaName = "main",
            TableName = "Items",
            TableType = "TABLE",
            Columns = new List<ColumnSchema>
            {
                new ColumnSchema {ColumnName = "Id", ColumnOrder = 0, DbType = SqlDbType.BigInt},
                new ColumnSchema {ColumnName = "Name", ColumnOrder = 1, DbType = SqlDbType.NVarChar, Size = 50},
                new ColumnSchema {ColumnName = "Price", ColumnOrder = 2, DbType = SqlDbType.Float},
                new ColumnSchema {ColumnName = "At", ColumnOrder = 3, DbType = SqlDbType.DateTime},
                new ColumnSchema {ColumnName = "Note", ColumnOrder = 4, DbType = SqlDbType.NVarChar, Size = 50}
            }
        };

        private int Rows => parameters.TryGetValue("Rows", out var rows) ? int.Parse(rows) : 3;

        public static object[] Values(int i) =>
            new object[] {(long) i, $"row{i}", i * 1.5, new DateTime(2020, 1, 1).AddMinutes(i), i % 2 == 0 ? $"note{i}" : null};

        public void OpenQuery(ConnectionParameters cp, Query query) => Open(cp);

        public void OpenMetadata(ConnectionParameters cp) => Open(cp);

        private void Open(ConnectionParameters cp)
        {
            parameters = cp.Parameters;
            if (parameters.TryGetValue("UnloadMarker", out var marker))
            {
                AppDomain.CurrentDomain.DomainUnload += (sender, args) => File.AppendAllText(marker, "unloaded\n");
            }
            if (parameters.TryGetValue("Password", out var password) && password != "secret")
            {
                throw new InvalidOperationException("Wrong password");
            }
        }

        public bool Read()
        {
            row++;
            if (parameters.TryGetValue("FailAt", out var failAt) && row == int.Parse(failAt))
            {
                throw new InvalidOperationException($"row {row} is broken");
            }
            return row < Rows;
        }

        public object[] GetValues() => Values(row);

        public Dictionary<string, string> GetConnectorDetails() => new Dictionary<string, string> {{"Rows", Rows.ToString()}};

        public List<string> GetDatabaseNames() => new List<string> {"main"};

        public IDataReader GetPreviewData(Query query, int rowCount)
        {
            var table = new DataTable(query.Table);
            table.Columns.Add("Id", typeof(long));
            table.Columns.Add("Name", typeof(string));
            for (var i = 0; i < Rows; i++)
            {
                table.Rows.Add(Values(i)[0], Values(i)[1]);
            }
            return table.CreateDataReader();
        }

        public List<TableSchema> GetAllTablesSchema(string schemaName) => new List<TableSchema> {Items};

        public TableSchema GetTableSchema(string schemaName, string tableName, string sql, bool fetchRelations) =>
            tableName == Items.TableName ? Items : null;

        public void Close()
        {
        }

        public void Dispose()
        {
        }

#if LIVE
        public string GetManifest() => "{\"tables\":[\"Items\"]}";

        public void TestConnection(ConnectionParameters cp)
        {
            if (!cp.Parameters.TryGetValue("Password", out var password) || password != "secret")
            {
                throw new InvalidParametersException(ConnectionErrorCode.InvalidCredentials, "Wrong password") {WrongParameter = "Password"};
            }
        }

        public long Count(ConnectionParameters cp, Query query)
        {
            parameters = cp.Parameters;
            return Rows;
        }
#endif
    }
}
