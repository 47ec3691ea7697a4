/*
 * Runs the Salesforce connector inside a container started once per test class, over Tcp with the
 * Binary protocol and Protobuf blocks, and checks its metadata, sign-in, preview and data reads.
 * The fixture's static constructor rebuilds the SQLite database from org.sql and exports its
 * folder before the base constructor starts the server. Each test instance opens its own client
 * and disposes it after the fact. Org builds the connection parameters, Read drains a data
 * session, and Rows decodes blocks into comma-joined strings that are compared against the
 * accounts 001A, 001B and 001C.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Prism.ETL.Shared;
using Server.Tests;
using Xunit;
using static Prism.ETL.Shared.EtlComparisonOperator;
using static Server.Tests.ServerProcess;

namespace Salesforce.Tests
{
    /// <summary>
    /// A started container (Tcp, Protobuf blocks) with the connector's build output in Connectors/Salesforce; its
    /// stand-in serves data/login.salesforce.com.db, built from data/org.sql, named by SALESFORCE_STUB_DATA.
    /// </summary>
    public class SalesforceServer : ServerProcess
    {
        private static readonly string output = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Runs once, before the first SalesforceServer is constructed, so the database and the
        /// variable are ready when the base constructor starts the server.
        /// </summary>
        static SalesforceServer()
        {
            var folder = Path.Combine(output, "data");
            var file = Path.Combine(folder, "login.salesforce.com.db");
            // The old database is deleted first so the script runs against an empty file;
            // File.Delete does nothing when the file is absent.
            File.Delete(file);
            using (var connection = new SqliteConnection($"Data Source={file}"))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = File.ReadAllText(Path.Combine(folder, "org.sql"));
                command.ExecuteNonQuery();
            }
            // The variable names the data folder, not the database file.
            Environment.SetEnvironmentVariable("SALESFORCE_STUB_DATA", folder);
        }

        public SalesforceServer() : base("Tcp", "Binary", "BinarySerialization=Protobuf",
            ("Salesforce", Path.GetFullPath(Path.Combine(output, "../../../../../Fenbeno.Connectors.SalesforceConnector/bin/Debug/net48"))))
        {
        }
    }

    public class SalesforceConnectorTests : IClassFixture<SalesforceServer>, IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each fact, so every fact gets its own client, which
        /// Dispose closes.
        /// </summary>
        private readonly DataReaderService.Client client;

        public SalesforceConnectorTests(SalesforceServer server)
        {
            client = server.Connect();
        }

        public void Dispose() => client.Dispose();

        /// <summary>
        /// After the provider, the arguments read as name/value pairs. The defaults give a password
        /// and a security token that sign in; facts pass other values or remove entries from
        /// Parameters.
        /// </summary>
        private static ConnectionParameters Org(string password = "secret", string json = "{\"dToken\": \"T0KEN\"}") =>
            Parameters("SalesForce", "Server", "salesforce", "UserName", "etl@example.com", "Password", password, "ParametersJson", json);

        /// <summary>
        /// Returns the Why of the InvalidRequestException that the call throws; any other outcome
        /// fails the fact.
        /// </summary>
        private static string Why(Action call) => Assert.Throws<InvalidRequestException>(call).Why;

        /// <summary>
        /// Decodes the data as Protobuf and joins each row's values with commas, in the order of
        /// columns. A null value becomes an empty field, as in the trailing comma of 001A's row.
        /// </summary>
        private static IEnumerable<string> Rows(byte[] data, params string[] columns) =>
            DataBlocks.Decode(data, false, columns).Select(row => string.Join(",", row.Values));

        /// <summary>
        /// Reads blocks until HasMore is false. Blocks without data add nothing, and the others are
        /// joined into one byte stream before decoding.
        /// </summary>
        private List<string> Read(EtlQuery query, params string[] columns)
        {
            var session = client.Open(Org(), query);
            var data = new List<byte>();
            DataResult result;
            do
            {
                result = client.ReadNextDataBlock(session);
                data.AddRange(result.HasData ? result.Values : new byte[0]);
            } while (result.HasMore);
            return Rows(data.ToArray(), columns).ToList();
        }

        /// <summary>
        /// Opens its own metadata session; the returned columns are reused as query columns.
        /// </summary>
        private List<EtlColumnSchema> AccountColumns() => client.GetTableSchema(client.OpenMetadata(Org()), null, "Account", null, false).Columns;

        [Fact]
        public void Metadata_QueryableObjects_TableSchemaWithColumnsAndChildRelations()
        {
            var session = client.OpenMetadata(Org());
            Assert.Equal(new[] { "Salesforce" }, client.GetDatabaseNames(session));
            Assert.Equal(new[] { "Account:TABLE", "Contact:TABLE", "Opportunity:TABLE" },
                client.GetAllTablesSchema(session, null).Select(t => t.TableName + ":" + t.TableType));

            var table = client.GetTableSchema(session, null, "Account", null, false);
            Assert.Null(table.Relations);
            // Each entry gives the order, name, SqlDbType and size, plus precision.scale when
            // Precision is above zero, so AnnualRevenue reads Decimal 8 18.2.
            Assert.Equal(new[]
                {
                    "0 Id Text 18", "1 Name Text 255", "2 NumberOfEmployees Int 4 10.0", "3 AnnualRevenue Decimal 8 18.2",
                    "4 CreatedDate Timestamp 8", "5 AccountNumber Text 40", "6 ParentId Text 18"
                },
                table.Columns.Select(c => $"{c.ColumnOrder} {c.ColumnName} {(SqlDbType) c.DbType} {c.Size}" + (c.Precision > 0 ? $" {c.Precision}.{c.Scale}" : "")));

            // Child relations, fields paired by index; the self-reference is dropped.
            table = client.GetTableSchema(session, null, "Account", null, true);
            // The relations are sorted before comparing, so the order they come back in does not
            // matter. The Contact relation pairs Id with AccountId and AccountNumber with
            // BillingCode.
            Assert.Equal(new[] { "Account(Id) < Opportunity(AccountId)", "Account(Id,AccountNumber) < Contact(AccountId,BillingCode)" },
                table.Relations.Select(r => $"{r.ParentTable}({string.Join(",", r.ParentColumns)}) < {r.ChildTable}({string.Join(",", r.ChildColumns)})").OrderBy(r => r));

            // A custom query's columns come from its select list, in that order, whatever table
            // name is passed.
            var custom = client.GetTableSchema(session, null, "Custom", "SELECT Name, AnnualRevenue FROM Account", false);
            Assert.Equal(new[] { "Name Text", "AnnualRevenue Decimal" }, custom.Columns.Select(c => $"{c.ColumnName} {(SqlDbType) c.DbType}"));
        }

        [Fact]
        public void Metadata_MissingTableNameOrParameterGivesItsError()
        {
            var session = client.OpenMetadata(Org());
            // Carriage returns are removed so the comparison holds with either line ending.
            Assert.Equal("'tableName' can't be empty.\nParameter name: tableName",
                Why(() => client.GetTableSchema(session, null, "", null, false)).Replace("\r", ""));
            // Each case removes one parameter from a fresh Org(), so only that one is missing.
            foreach (var (name, message) in new[] { ("Server", "Server address not provided."), ("Password", "Password not provided.") })
            {
                var cp = Org();
                cp.Parameters.Remove(name);
                Assert.Equal(message, Why(() => client.OpenMetadata(cp)));
            }
        }

        [Fact]
        public void SignIn_WrongPasswordOrTokenOrNoToken_FailsOpenMetadata()
        {
            const string invalid = "INVALID_LOGIN: Invalid username, password, security token; or user locked out.";
            Assert.Equal(invalid, Why(() => client.OpenMetadata(Org("wrong"))));
            // A wrong token gets the same message as a wrong password.
            Assert.Equal(invalid, Why(() => client.OpenMetadata(Org(json: "{\"dToken\": \"OTHER\"}"))));
            // An empty object, blank JSON and a missing ParametersJson are all treated as a
            // missing token, not as a parse error.
            Assert.Equal("Security token not provided.", Why(() => client.OpenMetadata(Org(json: "{}"))));
            Assert.Equal("Security token not provided.", Why(() => client.OpenMetadata(Org(json: " "))));
            var noJson = Org();
            noJson.Parameters.Remove("ParametersJson");
            Assert.Equal("Security token not provided.", Why(() => client.OpenMetadata(noJson)));
        }

        [Fact]
        public void Preview_TableAndCustomSql_LimitSetToTheRowCount()
        {
            var table = new EtlQuery { Table = "Account", Columns = AccountColumns().Take(2).ToList() };
            var session = client.OpenMetadata(Org());
            Assert.Equal(new[] { "001A,Acme", "001B,O'Brien Ltd" }, Rows(client.GetPreviewData(session, table, 2), "Id", "Name"));
            // The server stops at the row count too: the inner LIMIT shows the connector's.
            var custom = new EtlQuery { SqlExpression = "SELECT COUNT(*) AS N FROM (SELECT Id FROM Account limit 50)" };
            // With three accounts, an inner limit of 50 would count 3; the expected 2 shows that
            // the row count took its place.
            Assert.Equal(new[] { "2" }, Rows(client.GetPreviewData(session, custom, 2), "N"));
            // The same query object is reused with new SQL, and a row count of 1 keeps only the
            // first account.
            custom.SqlExpression = "SELECT Name FROM Account";
            Assert.Equal(new[] { "Acme" }, Rows(client.GetPreviewData(session, custom, 1), "Name"));
        }

        [Fact]
        public void DataRead_TableQueryFiltersByEachWhereColumnType()
        {
            var columns = AccountColumns();
            var names = columns.Select(c => c.ColumnName).ToArray();
            // Sets the column and operator on the given condition, reads all Account columns, and
            // keeps the first field of each row, which is the Id.
            IEnumerable<string> Ids(string column, EtlComparisonOperator op, EtlWhereColumn where)
            {
                where.ColumnName = column;
                where.Operator = op;
                return Read(new EtlQuery { Table = "Account", Columns = columns, WhereColumn = where }, names).Select(r => r.Split(',')[0]);
            }
            // Timestamps: 2020-03-01T10:00:00 and 2021-06-15T08:30:01 as milliseconds since 1970 (UTC).
            Assert.Equal("001A,Acme,50,1000.5,1583056800000,A-1,", Read(new EtlQuery { Table = "Account", Columns = columns }, names)[0]);
            Assert.Equal(new[] { "001B", "001C" }, Ids("NumberOfEmployees", GreaterThan, new EtlWhereColumn { ExpectedValueLong = 50 }));
            // The lower-case column name still matches NumberOfEmployees.
            Assert.Equal(new[] { "001A" }, Ids("numberofemployees", LessThanOrEqualTo, new EtlWhereColumn { ExpectedValueLong = 50 }));
            // The decimal is passed as a string, and GreaterThanOrEqualTo keeps 001A, whose
            // revenue is exactly 1000.5.
            Assert.Equal(new[] { "001A", "001C" }, Ids("AnnualRevenue", GreaterThanOrEqualTo, new EtlWhereColumn { ExpectedValueDecimal = "1000.5" }));
            // The value's apostrophe has to survive into the query, and EqualTo finds exactly that
            // one account.
            Assert.Equal(new[] { "001B" }, Ids("Name", EqualTo, new EtlWhereColumn { ExpectedValueString = "O'Brien Ltd" }));
            Assert.Equal(new[] { "001A", "001C" }, Ids("Name", NotEqualTo, new EtlWhereColumn { ExpectedValueString = "O'Brien Ltd" }));
            // The timestamp is in milliseconds since 1970, the same unit the rows come back in.
            Assert.Equal(new[] { "001A", "001B" }, Ids("CreatedDate", LessThan, new EtlWhereColumn { ExpectedValueTimeStamp = 1623745801000 }));
        }

        [Fact]
        public void DataRead_CustomQueryColumnsComeBackInTheQueryOrder()
        {
            // Columns lists Id, NumberOfEmployees, Name, while the SELECT lists them in reverse.
            // The block's fields follow Columns, so field 1 decodes as Id.
            var query = new EtlQuery
            {
                SqlExpression = "SELECT Name, NumberOfEmployees, Id FROM Account WHERE NumberOfEmployees > 100",
                Columns = new[] { ("Id", SqlDbType.Text), ("NumberOfEmployees", SqlDbType.Int), ("Name", SqlDbType.Text) }
                    .Select((c, i) => new EtlColumnSchema { ColumnName = c.Item1, ColumnOrder = i, DbType = (int) c.Item2 }).ToList()
            };
            // NumberOfEmployees > 100 keeps 001B (120) and 001C (800).
            Assert.Equal(new[] { "001B,120,O'Brien Ltd", "001C,800,Globex" }, Read(query, "Id", "NumberOfEmployees", "Name"));
        }
    }
}
