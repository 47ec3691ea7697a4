using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Fenbeno.Connectors.Base;
using Mono.Data.Sqlite;
using Xunit;

namespace Salesforce.Tests
{
    /// <summary>
    /// Drives the connector as the container does: the descriptor provider found by reflection, CreateConnector,
    /// then OpenMetadata / OpenQuery. The Devart.Data.Salesforce stand-in serves data/login.salesforce.com.db,
    /// built once from data/org.sql.
    /// </summary>
    public class SalesforceConnectorTests
    {
        static SalesforceConnectorTests()
        {
            var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var file = Path.Combine(folder, "login.salesforce.com.db");
            File.Delete(file);
            using (var connection = new SqliteConnection($"Data Source={file}"))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = File.ReadAllText(Path.Combine(folder, "org.sql"));
                command.ExecuteNonQuery();
            }
            Environment.SetEnvironmentVariable("SALESFORCE_STUB_DATA", folder);
        }

        private static IConnectorDataReader CreateConnector()
        {
            var type = Assembly.Load("Fenbeno.Connectors.SalesforceConnector").GetTypes()
                .Single(t => t.GetInterface(typeof(IConnectorDescriptorProvider).FullName) != null && t.IsClass && !t.IsAbstract);
            var provider = (IConnectorDescriptorProvider)Activator.CreateInstance(type, true);
            Assert.Equal("SalesForce", provider.GetConnectorDescriptor().Provider);
            return provider.CreateConnector();
        }

        private static ConnectionParameters Parameters(string password = "secret", string json = "{\"dToken\": \"T0KEN\"}")
        {
            var cp = new ConnectionParameters { Parameters = { { "Server", "salesforce" }, { "UserName", "etl@example.com" }, { "Password", password } } };
            cp.Parameters["ParametersJson"] = json;
            return cp;
        }

        private static IConnectorDataReader OpenMetadata()
        {
            var connector = CreateConnector();
            connector.OpenMetadata(Parameters());
            return connector;
        }

        private static Query TableQuery(string table, WhereColumn where = null) =>
            new Query { Table = table, Columns = OpenMetadata().GetTableSchema(null, table, null, false).Columns, WhereColumn = where };

        private static List<string> Rows(IDataReader reader)
        {
            var rows = new List<string>();
            while (reader.Read())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                rows.Add(string.Join(",", values));
            }
            return rows;
        }

        private static List<string> ReadQuery(Query query)
        {
            var rows = new List<string>();
            using (var connector = CreateConnector())
            {
                connector.OpenQuery(Parameters(), query);
                while (connector.Read())
                {
                    rows.Add(string.Join(",", connector.GetValues().Select(v => v is DateTime d ? d.ToString("s") : v)));
                }
            }
            return rows;
        }

        [Fact]
        public void DatabaseAndQueryableObjects()
        {
            var connector = OpenMetadata();
            Assert.Equal(new[] { "Salesforce" }, connector.GetDatabaseNames());
            Assert.Equal(new[] { "Account:TABLE", "Contact:TABLE", "Opportunity:TABLE" },
                connector.GetAllTablesSchema(null).Select(t => t.TableName + ":" + t.TableType));
        }

        [Fact]
        public void TableSchemaWithColumnsAndChildRelations()
        {
            var connector = OpenMetadata();
            var table = connector.GetTableSchema(null, "Account", null, false);
            Assert.Null(table.Relations);
            Assert.Equal(new[]
                {
                    "0 Id Text 18", "1 Name Text 255", "2 NumberOfEmployees Int 4 10.0", "3 AnnualRevenue Decimal 8 18.2",
                    "4 CreatedDate Timestamp 8", "5 AccountNumber Text 40", "6 ParentId Text 18"
                },
                table.Columns.Select(c => $"{c.ColumnOrder} {c.ColumnName} {c.DbType} {c.Size}" + (c.Precision > 0 ? $" {c.Precision}.{c.Scale}" : "")));

            // Child relations pair the parent's and the child's fields by index; the self-reference is dropped.
            table = connector.GetTableSchema(null, "Account", null, true);
            Assert.Equal(new[] { "Account(Id) < Opportunity(AccountId)", "Account(Id,AccountNumber) < Contact(AccountId,BillingCode)" },
                table.Relations.Select(r => $"{r.ParentTable}({string.Join(",", r.ParentColumns)}) < {r.ChildTable}({string.Join(",", r.ChildColumns)})").OrderBy(r => r));

            var custom = connector.GetTableSchema(null, "Custom", "SELECT Name, AnnualRevenue FROM Account", false);
            Assert.Equal(new[] { "Name Text", "AnnualRevenue Decimal" }, custom.Columns.Select(c => $"{c.ColumnName} {c.DbType}"));
        }

        [Fact]
        public void MissingTableNameOrParameterGivesItsError()
        {
            Assert.Equal("'tableName' can't be empty.\nParameter name: tableName",
                Assert.Throws<ArgumentException>(() => OpenMetadata().GetTableSchema(null, "", null, false)).Message.Replace("\r", ""));
            var cp = Parameters();
            cp.Parameters.Remove("Server");
            Assert.Equal("Server address not provided.", Assert.ThrowsAny<Exception>(() => CreateConnector().OpenMetadata(cp)).Message);
            cp = Parameters();
            cp.Parameters.Remove("Password");
            Assert.Equal("Password not provided.", Assert.ThrowsAny<Exception>(() => CreateConnector().OpenMetadata(cp)).Message);
        }

        [Fact]
        public void SignInNeedsThePasswordAndTheSecurityToken()
        {
            Assert.Equal("INVALID_LOGIN: Invalid username, password, security token; or user locked out.",
                Assert.ThrowsAny<Exception>(() => CreateConnector().OpenMetadata(Parameters("wrong"))).Message);
            Assert.Equal("INVALID_LOGIN: Invalid username, password, security token; or user locked out.",
                Assert.ThrowsAny<Exception>(() => CreateConnector().OpenMetadata(Parameters(json: "{\"dToken\": \"OTHER\"}"))).Message);
            Assert.Equal("Security token not provided.",
                Assert.ThrowsAny<Exception>(() => CreateConnector().OpenMetadata(Parameters(json: "{}"))).Message);
        }

        [Fact]
        public void PreviewLimitsToTheRowCount()
        {
            var connector = OpenMetadata();
            var table = TableQuery("Account");
            table.Columns = table.Columns.Take(2).ToList();
            Assert.Equal(new[] { "001A,Acme", "001B,O'Brien Ltd" }, Rows(connector.GetPreviewData(table, 2)));
            Assert.Equal(new[] { "Acme", "Globex" },
                Rows(connector.GetPreviewData(new Query { SqlExpression = "SELECT Name FROM Account WHERE Id <> '001B' limit 50" }, 2)));
            Assert.Equal(new[] { "Acme" }, Rows(connector.GetPreviewData(new Query { SqlExpression = "SELECT Name FROM Account" }, 1)));
        }

        [Fact]
        public void TableQueryFiltersByEachWhereColumnType()
        {
            Func<string, WhereColumn, IEnumerable<string>> ids = (column, where) =>
            {
                where.ColumnName = column;
                return ReadQuery(TableQuery("Account", where)).Select(r => r.Split(',')[0]);
            };
            Assert.Equal(new[] { "001A,Acme,50,1000.5,2020-03-01T10:00:00,A-1," }, ReadQuery(TableQuery("Account")).Take(1));
            Assert.Equal(new[] { "001B", "001C" }, ids("NumberOfEmployees", new WhereColumn { Operator = ComparisonOperator.GreaterThan, ExpectedValueLong = 50 }));
            Assert.Equal(new[] { "001A" }, ids("numberofemployees", new WhereColumn { Operator = ComparisonOperator.LessThanOrEqualTo, ExpectedValueLong = 50 }));
            Assert.Equal(new[] { "001A", "001C" }, ids("AnnualRevenue", new WhereColumn { Operator = ComparisonOperator.GreaterThanOrEqualTo, ExpectedValueDecimal = 1000.5m }));
            Assert.Equal(new[] { "001B" }, ids("Name", new WhereColumn { Operator = ComparisonOperator.EqualTo, ExpectedValueString = "O'Brien Ltd" }));
            Assert.Equal(new[] { "001A", "001C" }, ids("Name", new WhereColumn { Operator = ComparisonOperator.NotEqualTo, ExpectedValueString = "O'Brien Ltd" }));
            Assert.Equal(new[] { "001A", "001B" }, ids("CreatedDate", new WhereColumn { Operator = ComparisonOperator.LessThan, ExpectedValueTimeStamp = new DateTime(2021, 6, 15, 8, 30, 1) }));
        }

        [Fact]
        public void CustomQueryColumnsComeBackInTheQueryOrder()
        {
            var query = new Query
            {
                SqlExpression = "SELECT Name, NumberOfEmployees, Id FROM Account WHERE NumberOfEmployees > 100",
                Columns =
                {
                    new ColumnSchema { ColumnName = "Id", ColumnOrder = 0 },
                    new ColumnSchema { ColumnName = "NumberOfEmployees", ColumnOrder = 2 },
                    new ColumnSchema { ColumnName = "Name", ColumnOrder = 1 }
                }
            };
            Assert.Equal(new[] { "001B,O'Brien Ltd,120", "001C,Globex,800" }, ReadQuery(query));
        }
    }
}
