using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Fenbeno.Connectors.Base;
using Xunit;

namespace Splunk.Tests
{
    /// <summary>
    /// Drives the connector as the container does: the descriptor provider found by reflection, CreateConnector,
    /// then OpenMetadata / OpenQuery. The Splunk.Client stand-in serves tests/Splunk.Tests/data (4 rows a page).
    /// </summary>
    public class SplunkConnectorTests
    {
        public SplunkConnectorTests()
        {
            Environment.SetEnvironmentVariable("SPLUNK_STUB_DATA", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));
        }

        private static IConnectorDataReader CreateConnector()
        {
            var type = Assembly.Load("Fenbeno.Connectors.SplunkConnector").GetTypes()
                .Single(t => t.GetInterface(typeof(IConnectorDescriptorProvider).FullName) != null && t.IsClass && !t.IsAbstract);
            var provider = (IConnectorDescriptorProvider)Activator.CreateInstance(type);
            Assert.Equal("Splunk", provider.GetConnectorDescriptor().Provider);
            return provider.CreateConnector();
        }

        private static ConnectionParameters Parameters(string password = "changeme") => new ConnectionParameters
        {
            Parameters = new Dictionary<string, string> { { "Server", "localhost" }, { "UserName", "admin" }, { "Password", password } }
        };

        private static IConnectorDataReader OpenMetadata()
        {
            var connector = CreateConnector();
            connector.OpenMetadata(Parameters());
            return connector;
        }

        private static Query QueryOf(IConnectorDataReader connector, string table) =>
            new Query { Table = table, Columns = connector.GetTableSchema(null, table, null, false).Columns };

        [Fact]
        public void ServerAndSavedSearches()
        {
            var connector = OpenMetadata();
            Assert.Equal(new[] { "localhost" }, connector.GetDatabaseNames());
            Assert.Equal(new[] { "Web traffic:SCHEDULED", "Failed logins:SAVED_SEARCH" },
                connector.GetAllTablesSchema(null).Select(t => t.TableName + ":" + t.TableType));
        }

        [Fact]
        public void TableSchemaIsInferredFromSampledRows()
        {
            var table = OpenMetadata().GetTableSchema(null, "Web traffic", null, false);
            Assert.Equal("SCHEDULED", table.TableType);
            Assert.Equal(new[]
                {
                    "1 _time DateTime 8", "2 host Text 50", "3 uri Text 64", "4 status Int 250",
                    "5 bytes BigInt 250", "6 duration Decimal 250", "7 tags Text 50"
                },
                table.Columns.Select(c => $"{c.ColumnOrder} {c.ColumnName} {c.DbType} {c.Size}"));

            // Only the first 100 rows are sampled: the 3 long user names after them leave the size at 50.
            var logins = OpenMetadata().GetTableSchema(null, "Failed logins", null, false);
            Assert.Equal(new[] { "user Text 50", "attempts Int 250" },
                logins.Columns.Select(c => $"{c.ColumnName} {c.DbType} {c.Size}"));
        }

        [Fact]
        public void PreviewStopsAtTheRowLimit()
        {
            var connector = OpenMetadata();
            var preview = connector.GetPreviewData(QueryOf(connector, "Web traffic"), 6);
            var hosts = new List<string>();
            while (preview.Read())
                hosts.Add(preview.GetString(preview.GetOrdinal("host")));
            Assert.Equal(new[] { "web-01", "web-02", "web-03", "web-01", "web-02", "web-03" }, hosts);
        }

        [Fact]
        public void QueryReadsEveryRowAcrossPages()
        {
            var metadata = OpenMetadata();
            var connector = CreateConnector();
            connector.OpenQuery(Parameters(), QueryOf(metadata, "Web traffic"));
            var rows = new List<object[]>();
            while (connector.Read())
                rows.Add((object[])connector.GetValues().Clone());
            connector.Dispose();

            Assert.Equal(10, rows.Count);
            Assert.Equal(new object[]
                {
                    DateTime.Parse("2024-03-02T09:15:00.000+00:00"), "web-02", "/shop/catalog/item?id=1001", 200,
                    2147483300L, 1.37m, "checkout, mobile"
                },
                rows[1]);
            Assert.Equal(new object[] { "search", null }, new[] { rows[2][6], rows[8][6] });
            Assert.Equal(2147485700L, rows[9][4]);

            // An unscheduled search has no artifact: a job is dispatched and read through its preview while it runs.
            connector = CreateConnector();
            connector.OpenQuery(Parameters(), QueryOf(metadata, "Failed logins"));
            var users = new List<object>();
            while (connector.Read())
                users.Add(connector.GetValues()[0]);
            Assert.Equal(103, users.Count);
            Assert.Equal(103, users.Distinct().Count());
        }

        [Fact]
        public void UnknownSavedSearchAndWrongPasswordFail()
        {
            var ex = Assert.ThrowsAny<Exception>(() => OpenMetadata().GetTableSchema(null, "Nope", null, false));
            Assert.Equal("Can't find saved search with name 'Nope'.", ex.Message);

            var logOn = Assert.Throws<AggregateException>(() => CreateConnector().OpenMetadata(Parameters("wrong")));
            Assert.IsType<Splunk.Client.AuthenticationFailureException>(logOn.InnerException);
        }
    }
}
