using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using Fenbeno.Connectors.Base;
using Newtonsoft.Json;
using Xunit;

namespace AdWords.Tests
{
    /// <summary>
    /// The AdWords plug-in as the container uses it: its descriptor provider found by reflection, readers from
    /// CreateConnector, opened with ConnectionParameters; the ad service is the Google.AdWords stand-in on
    /// AdWordsData.json (named by the connector's .config).
    /// </summary>
    public class AdWordsConnectorTests
    {
        static AdWordsConnectorTests()
        {
            // The connector copies its built-in definitions to a fresh resource folder and reads those.
            Settings.SetValue("ResourceRootFolder", Path.Combine(Path.GetTempPath(), "adwords-tests-" + Guid.NewGuid().ToString("N")));
        }

        private static IConnectorDescriptorProvider Provider()
        {
            var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "Fenbeno.Connectors.Google.AdWordsConnector.dll"));
            var type = assembly.GetTypes().Single(t => typeof(IConnectorDescriptorProvider).IsAssignableFrom(t));
            return (IConnectorDescriptorProvider) Activator.CreateInstance(type);
        }

        private static ConnectionParameters Parameters(object json)
        {
            return new ConnectionParameters {Parameters = {["ParametersJson"] = JsonConvert.SerializeObject(json)}};
        }

        private static IConnectorDataReader Metadata(object json)
        {
            var connector = Provider().CreateConnector();
            connector.OpenMetadata(Parameters(json));
            return connector;
        }

        private static string RefreshToken() => Metadata(new {AuthCode = "4/test-code"}).GetConnectorDetails()["RefreshToken"];

        [Fact]
        public void ConnectorDetailsExchangeTheSignInCodeForARefreshToken()
        {
            Assert.Contains("client_id=", Provider().GetConnectorDescriptor().ServiceDescription["GetAuthTokenLink"]);

            var token = RefreshToken();
            Assert.StartsWith("1/", token);
            Assert.Equal(token, RefreshToken());
            Assert.NotEqual(token, Metadata(new {AuthCode = "4/other-code"}).GetConnectorDetails()["RefreshToken"]);

            var error = Assert.ThrowsAny<Exception>(() => Metadata(new {CustomerId = "100-000-0001"}).GetConnectorDetails());
            Assert.StartsWith("Auth code not provided.", error.Message);
        }

        [Fact]
        public void DatabaseNamesAreTheClientAccountsAcrossPages()
        {
            var names = Metadata(new {RefreshToken = RefreshToken(), CustomerId = "100-000-0001"}).GetDatabaseNames();

            Assert.Equal(102, names.Count);
            Assert.Equal(new[] {"2000000001:Shop A", "2000000002:Shop B", "3000000001:noemail"}, names.Take(3));
            Assert.Equal("3000000100:noemail", names.Last());
        }

        [Fact]
        public void TablesAndColumnsComeFromTheXmlDefinitions()
        {
            var connector = Metadata(new { });

            Assert.Equal(new[] {"Campaign Performance", "Ad Performance", "Keyword Performance", "Search Query Performance",
                "Geographic Performance"}, connector.GetAllTablesSchema("").Select(t => t.TableName));
            var columns = connector.GetTableSchema("", "Campaign Performance", null, false).Columns
                .Select(c => $"{c.ColumnOrder} {c.ColumnName} {c.DbType} {c.Size} {c.Precision} {c.Scale}");
            Assert.Equal(new[]
            {
                "1 Day DateTime -1 0 0", "2 Campaign ID BigInt -1 0 0", "3 Campaign NVarChar 255 0 0",
                "4 Campaign state NVarChar 20 0 0", "5 Impressions BigInt -1 0 0", "6 Clicks Int -1 0 0",
                "7 Cost Decimal 0 15 9", "8 Avg. CPC Decimal 0 15 9", "9 CTR Decimal 0 15 9", "10 Conversions Decimal 0 15 9"
            }, columns);

            var error = Assert.ThrowsAny<Exception>(() => connector.GetTableSchema("", "Budget", null, false));
            Assert.StartsWith("Table with name 'Budget' doesn't exist.", error.Message);
        }

        [Fact]
        public void DataIsReadAcrossAccountsAndConverted()
        {
            var parameters = Parameters(new
            {
                RefreshToken = RefreshToken(), StartDate = "20160301", EndDate = "20160331",
                ManagedAccounts = new[] {"2000000001:Shop A", "3000000001:noemail", "2000000002"}
            });
            var columns = Metadata(new { }).GetTableSchema("", "Campaign Performance", null, false).Columns;
            var rows = new List<object[]>();
            using (var connector = Provider().CreateConnector())
            {
                connector.OpenQuery(parameters, new Query {Table = "Campaign Performance", Columns = columns});
                while (connector.Read())
                    rows.Add(connector.GetValues());
            }

            // Within the dates and the table's predicate (no REMOVED campaign); amounts in micros, percentages as given.
            Assert.Equal(new[]
            {
                new object[] {new DateTime(2016, 3, 1), 11L, "Spring, Sale", "ENABLED", 1200L, 36, 4.56, 0.126667, 3.0, 2.5},
                new object[] {new DateTime(2016, 3, 2), 11L, "Spring, Sale", "PAUSED", 800L, 20, 2.0, 0.1, 2.5, null},
                new object[] {new DateTime(2016, 3, 1), 21L, "Brand", "ENABLED", 5000L, 250, 12.5, 0.05, 5.0, 10.0}
            }, rows);

            columns.Add(new ColumnSchema {ColumnName = "Budget", DbType = SqlDbType.Decimal});
            using (var connector = Provider().CreateConnector())
            {
                connector.OpenQuery(parameters, new Query {Table = "Campaign Performance", Columns = columns});
                var error = Assert.ThrowsAny<Exception>(() => connector.Read());
                Assert.Contains("some fields are not described in tables.xml (Budget)", error.Message);
            }
        }
    }
}
