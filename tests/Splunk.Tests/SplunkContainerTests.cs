/*
 * Runs the Splunk connector inside a real container server and checks it through the Thrift
 * client. The tests cover saved searches listed as tables, schemas inferred from sampled rows, the
 * preview limit, paged data reads and error messages. The server is a ServerProcess with the
 * connector's build copied to Connectors/Splunk, and the xUnit class fixture shares it across the
 * class's tests. Each test gets its own client and metadata session. Data comes from the stub
 * folder named by SPLUNK_STUB_DATA, which is set before any server starts so the child process
 * inherits it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Prism.ETL.Shared;
using Server.Tests;
using Xunit;

namespace Splunk.Tests
{
    /// <summary>
    /// The connector's output in Connectors/Splunk; the server inherits SPLUNK_STUB_DATA (data: 4 rows a page).
    /// </summary>
    public class SplunkServer : ServerProcess
    {
        private static readonly string tests = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        /// <summary>
        /// A static constructor runs before the first instance, so the variable is set before the
        /// base constructor launches the server.
        /// </summary>
        static SplunkServer() => Environment.SetEnvironmentVariable("SPLUNK_STUB_DATA", tests + "/Splunk.Tests/data");

        public SplunkServer() : base("Tcp", "Binary", "BinarySerialization=Protobuf",
            ("Splunk", tests + "/../Fenbeno.Connectors.SplunkConnector/bin/Debug/net48"))
        {
        }
    }

    public class SplunkContainerTests : IClassFixture<SplunkServer>, IDisposable
    {
        private readonly SplunkServer server;
        private readonly DataReaderService.Client client;
        private readonly string session;

        public SplunkContainerTests(SplunkServer server)
        {
            this.server = server;
            client = server.Connect();
            // Opened for each test, since a data read ends the connection's metadata session.
            session = client.OpenMetadata(Splunk());
        }

        /// <summary>
        /// Only the client is disposed; the fixture's server stays up for the class's other tests.
        /// </summary>
        public void Dispose() => client.Dispose();

        /// <summary>
        /// Only the password varies between callers; changeme is the default.
        /// </summary>
        private static ConnectionParameters Splunk(string password = "changeme") =>
            ServerProcess.Parameters("Splunk", "Server", "localhost", "UserName", "admin", "Password", password);

        /// <summary>
        /// The column list comes from the server's own schema, so decoding uses the same names in
        /// the same order.
        /// </summary>
        private EtlQuery QueryOf(string table) =>
            new EtlQuery {Table = table, Columns = client.GetTableSchema(session, null, table, null, false).Columns};

        /// <summary>
        /// Each row becomes a dictionary keyed by those column names.
        /// </summary>
        private static List<Dictionary<string, object>> Decode(byte[] data, EtlQuery query) =>
            DataBlocks.Decode(data, false, query.Columns.Select(c => c.ColumnName).ToArray());

        [Fact]
        public void ServerAndSavedSearches()
        {
            Assert.Equal(new[] {"localhost"}, client.GetDatabaseNames(session));
            Assert.Equal(new[] {"Web traffic:SCHEDULED", "Failed logins:SAVED_SEARCH"},
                client.GetAllTablesSchema(session, null).Select(t => $"{t.TableName}:{t.TableType}"));
        }

        [Fact]
        public void TableSchemaIsInferredFromSampledRows()
        {
            var table = client.GetTableSchema(session, null, "Web traffic", null, false);
            Assert.Equal(new[]
                {
                    "1 _time DateTime 8", "2 host Text 50", "3 uri Text 64", "4 status Int 250",
                    "5 bytes BigInt 250", "6 duration Decimal 250", "7 tags Text 50"
                },
                table.Columns.Select(c => $"{c.ColumnOrder} {c.ColumnName} {(SqlDbType) c.DbType} {c.Size}"));

            // Only the first 100 rows are sampled: the 3 long user names after them leave the size at 50.
            var logins = client.GetTableSchema(session, null, "Failed logins", null, false);
            Assert.Equal(new[] {"user Text 50", "attempts Int 250"},
                logins.Columns.Select(c => $"{c.ColumnName} {(SqlDbType) c.DbType} {c.Size}"));
        }

        [Fact]
        public void PreviewStopsAtTheRowLimit()
        {
            var query = QueryOf("Web traffic");
            // With 4 rows a page, a limit of 6 reaches into the second page and stops halfway
            // through it.
            var preview = Decode(client.GetPreviewData(session, query, 6), query);
            Assert.Equal(new[] {"web-01", "web-02", "web-03", "web-01", "web-02", "web-03"}, preview.Select(r => r["host"]));
        }

        private List<Dictionary<string, object>> ReadAll(EtlQuery query)
        {
            // Opens a separate read session on the same connection, with fresh parameters.
            var read = client.Open(Splunk(), query);
            var blocks = new List<byte>();
            DataResult result;
            do
            {
                // Each block's bytes are appended in order and decoded once at the end; the loop
                // stops at the first result without HasMore.
                blocks.AddRange((result = client.ReadNextDataBlock(read)).Values);
            } while (result.HasMore);
            return Decode(blocks.ToArray(), query);
        }

        [Fact]
        public void DataReadTakesEveryRowAcrossPages()
        {
            // A read ends the connection's metadata session: both queries come first.
            var web = QueryOf("Web traffic");
            var logins = QueryOf("Failed logins");
            var rows = ReadAll(web);
            // At 4 rows a page, ten rows take three pages.
            Assert.Equal(10, rows.Count);
            Assert.Equal(new object[]
                {
                    new DateTimeOffset(2024, 3, 2, 9, 15, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), "web-02",
                    "/shop/catalog/item?id=1001", 200L, 2147483300L, "1.37", "checkout, mobile"
                },
                rows[1].Values);
            Assert.Equal(new object[] {"search", null}, new[] {rows[2]["tags"], rows[8]["tags"]});
            // This value is above int.MaxValue, which fits the BigInt type inferred for bytes.
            Assert.Equal(2147485700L, rows[9]["bytes"]);

            // An unscheduled search has no artifact: a job is dispatched and read through its preview while it runs.
            var users = ReadAll(logins).Select(r => r["user"]).ToList();
            // 103 rows, more than the 100 sampled for the schema; all of them are distinct, so no
            // page was read twice.
            Assert.Equal(103, users.Count);
            Assert.Equal(103, users.Distinct().Count());

            // The connector's domain logs to the server's log: the proxy and the connector itself.
            Assert.Contains("AppDomainConnector.DataConnectorProxy - Opening Splunk for metadata", server.Log);
            Assert.Contains("AppDomainConnector.DataConnectorProxy - Opening Splunk for table Failed logins", server.Log);
            Assert.Contains("Connector.Splunk - SplunkDataConnector [API v", server.Log);
            Assert.Contains("Creating data reader for report 'Web traffic'.", server.Log);
        }

        [Fact]
        public void UnknownSavedSearchAndWrongPasswordFail()
        {
            var ex = Assert.Throws<InvalidRequestException>(() => client.GetTableSchema(session, null, "Nope", null, false));
            Assert.Equal("Can't find saved search with name 'Nope'.", ex.Why);

            var logOn = Assert.Throws<InvalidRequestException>(() => client.OpenMetadata(Splunk("wrong")));
            Assert.Contains("Login failed for user 'admin' at https://localhost:8089/.", logOn.Why);
        }
    }
}
