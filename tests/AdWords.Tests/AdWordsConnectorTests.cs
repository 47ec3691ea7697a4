/*
 * Tests the AdWords connector through a separate server process that the AdWordsServer fixture
 * starts once and shares across this class's tests. Each test connects a client and opens a
 * session from JSON parameters: a metadata session with OpenMetadata, or a data session with Open.
 * It then calls the service methods on that session. Sessions that read accounts or data first
 * trade a sign-in code for a refresh token through GetConnectorDetails. The last test puts edited
 * definition files into the server's resource root and deletes them in a finally block, so the
 * next use copies fresh ones.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Prism.ETL.Shared;
using Server.Tests;
using Xunit;

namespace AdWords.Tests
{
    /// <summary>
    /// Connectors/GoogleAdwords: the connector's build output and the stand-in's data its .config names.
    /// </summary>
    public class AdWordsServer : ServerProcess
    {
        /// <summary>
        /// The base call passes the transport, protocol and one setting, then two name-and-folder
        /// pairs, both under the name "GoogleAdwords": the connector's build output and a test data
        /// folder.
        /// </summary>
        public AdWordsServer() : base("Tcp", "Binary", "BinarySerialization=Protobuf", ("GoogleAdwords",
            Folder("../Fenbeno.Connectors.Google.AdWordsConnector/bin/Debug/net48")), ("GoogleAdwords", Folder("AdWords.Tests/GoogleAdwords")))
        {
        }

        /// <summary>
        /// Paths are resolved from four levels above the test output folder. With the output at
        /// AdWords.Tests/bin/Debug/net48, ".." steps up through net48, Debug, bin and
        /// AdWords.Tests. So "AdWords.Tests/GoogleAdwords" and "../Fenbeno..." are both resolved
        /// from the folder that holds the test project.
        /// </summary>
        internal static string Folder(string path) => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../..", path));
    }

    /// <summary>
    /// IClassFixture gives every test here the same AdWordsServer instance, so every test talks to
    /// one server process.
    /// </summary>
    public class AdWordsConnectorTests : IClassFixture<AdWordsServer>
    {
        private readonly AdWordsServer server;

        public AdWordsConnectorTests(AdWordsServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// The anonymous object is serialized to JSON and sent as the single "ParametersJson"
        /// parameter for "GoogleAdwords". An empty object "new { }" becomes "{}".
        /// </summary>
        private static ConnectionParameters Parameters(object json)
        {
            return ServerProcess.Parameters("GoogleAdwords", "ParametersJson", JsonConvert.SerializeObject(json));
        }

        /// <summary>
        /// Opens a metadata session that carries only an auth code and returns the "RefreshToken"
        /// entry of its connector details. The tests that list accounts or read data call this
        /// first to get a token for their own parameters.
        /// </summary>
        private static string RefreshToken(DataReaderService.Client client)
        {
            return client.GetConnectorDetails(client.OpenMetadata(Parameters(new {AuthCode = "4/test-code"})))["RefreshToken"];
        }

        [Fact]
        public void ConnectorDetailsExchangeTheSignInCodeForARefreshToken()
        {
            using (var client = server.Connect())
            {
                // A token from the exchange starts with "1/". The next session has a customer id
                // but no auth code, and asking for its details is refused.
                Assert.StartsWith("1/", RefreshToken(client));
                var session = client.OpenMetadata(Parameters(new {CustomerId = "100-000-0001"}));
                var error = Assert.Throws<InvalidRequestException>(() => client.GetConnectorDetails(session));
                // The refusal arrives as InvalidRequestException, and its Why text carries the
                // connector's message.
                Assert.StartsWith("Auth code not provided.", error.Why);
            }
        }

        [Fact]
        public void DatabaseNamesAreTheClientAccountsAcrossPages()
        {
            using (var client = server.Connect())
            {
                // Listing client accounts needs both the exchanged refresh token and the manager's
                // CustomerId.
                var session = client.OpenMetadata(Parameters(new {RefreshToken = RefreshToken(client), CustomerId = "100-000-0001"}));
                var names = client.GetDatabaseNames(session);
                // All 102 names must come back from one call even though they span more than one
                // page. Each name has the form "id:name", and some accounts show "noemail" in the
                // name place.
                Assert.Equal(102, names.Count);
                Assert.Equal(new[] {"2000000001:Shop A", "2000000002:Shop B", "3001:noemail"}, names.Take(3));
                Assert.Equal("3100:noemail", names.Last());
            }
        }

        [Fact]
        public void TablesAndColumnsComeFromTheXmlDefinitions()
        {
            using (var client = server.Connect())
            {
                // Table definitions need no credentials, so a session built from "{}" is enough.
                var session = client.OpenMetadata(Parameters(new { }));
                Assert.Equal(new[] {"Campaign Performance", "Ad Performance", "Keyword Performance", "Search Query Performance",
                    "Geographic Performance"}, client.GetAllTablesSchema(session, "").Select(t => t.TableName));
                // Each column is rendered as "order name DbType Size Precision Scale". For
                // example, "7 Cost 5 0 15 9" is order 7, DbType 5, size 0, precision 15 and scale
                // 9.
                Assert.Equal(new[]
                {
                    "1 Day 4 -1 0 0", "2 Campaign ID 0 -1 0 0", "3 Campaign 12 255 0 0", "4 Campaign state 12 20 0 0",
                    "5 Impressions 0 -1 0 0", "6 Clicks 8 -1 0 0", "7 Cost 5 0 15 9", "8 Avg. CPC 5 0 15 9",
                    "9 CTR 5 0 15 9", "10 Conversions 5 0 15 9"
                }, client.GetTableSchema(session, "", "Campaign Performance", null, false).Columns
                    .Select(c => $"{c.ColumnOrder} {c.ColumnName} {c.DbType} {c.Size} {c.Precision} {c.Scale}"));
                // copied on first use into the server's resource root (its config: Resources beside the program)
                Assert.True(File.Exists(Path.Combine(server.Root, "Resources/Google/Adwords/Adwords.Tables.xml")));

                // A table name that is missing from the definitions fails with the name quoted in
                // the message.
                var error = Assert.Throws<InvalidRequestException>(() => client.GetTableSchema(session, "", "Budget", null, false));
                Assert.StartsWith("Table with name 'Budget' doesn't exist.", error.Why);
            }
        }

        [Fact]
        public void DataIsReadAcrossAccountsAndConverted()
        {
            using (var client = server.Connect())
            {
                // Dates are written as yyyyMMdd. ManagedAccounts mixes "id:name" entries with a
                // bare id, and the rows show that both forms are accepted.
                var parameters = Parameters(new
                {
                    RefreshToken = RefreshToken(client), StartDate = "20160301", EndDate = "20160331",
                    ManagedAccounts = new[] {"2000000001:Shop A", "3001:noemail", "2000000002"}
                });
                // The schema comes from a separate metadata session, and the same list serves as
                // the query's columns and as the names used to decode the block.
                var columns = client.GetTableSchema(client.OpenMetadata(Parameters(new { })), "", "Campaign Performance", null, false).Columns;
                var query = new EtlQuery {Table = "Campaign Performance", Columns = columns};
                // Open returns a data session, and ReadNextDataBlock on it yields the first
                // encoded block. The two dates in the expected rows differ by 86400000 ms, which
                // is one day.
                var block = client.ReadNextDataBlock(client.Open(parameters, query)).Values;

                // Within the dates and the table's predicate (no REMOVED campaign); dates as milliseconds since 1970,
                // amounts from micros and percentages as given, in the decimal columns' text.
                Assert.Equal(new[]
                {
                    new object[] {1456790400000L, 11L, "Spring, Sale", "ENABLED", 1200L, 36L, "4.56", "0.126667", "3", "2.5"},
                    new object[] {1456876800000L, 11L, "Spring, Sale", "PAUSED", 800L, 20L, "2", "0.1", "2.5", null},
                    new object[] {1456790400000L, 21L, "Brand", "ENABLED", 5000L, 250L, "12.5", "0.05", "5", "10"}
                }, DataBlocks.Decode(block, false, columns.Select(c => c.ColumnName).ToArray()).Select(row => row.Values.ToArray()));

                // columns is the same list object the query holds, so adding "Budget" here also
                // adds an eleventh column to the query.
                columns.Add(new EtlColumnSchema {ColumnName = "Budget", ColumnOrder = 11, DbType = 5});
                // Opening still succeeds. The unknown field is only rejected when the first block
                // is read.
                var session = client.Open(parameters, query);
                var error = Assert.Throws<InvalidRequestException>(() => client.ReadNextDataBlock(session));
                Assert.Contains("some fields are not described in tables.xml (Budget)", error.Why);
            }
        }

        [Fact]
        public void TwoColumnsOfOneApiFieldAreBothRead()
        {
            // The copies the connector reads, with a second entry (alt_id) for CampaignName and a table of both.
            var folder = Path.Combine(server.Root, "Resources/Google/Adwords/");
            // The connector's own definition files in its source tree, which the test edits and
            // copies into the server's resource root.
            var shipped = AdWordsServer.Folder("../Fenbeno.Connectors.Google.AdWordsConnector/src/Resources/");
            Directory.CreateDirectory(folder);
            // The extra field gets a second API id, alt_id "CampaignLabel", for the same
            // CampaignName. It is inserted just before the closing fields tag, so it joins the
            // shipped list.
            File.WriteAllText(folder + "Adwords.Fields.xml", File.ReadAllText(shipped + "Adwords.Fields.xml").Replace("</fields>",
                "<field id=\"CampaignName\" alt_id=\"CampaignLabel\" name=\"Label\" type=\"System.String\" /></fields>"));
            // Adds a "Labels" table with both fields just before the closing tables tag.
            File.WriteAllText(folder + "Adwords.Tables.xml", File.ReadAllText(shipped + "Adwords.Tables.xml").Replace("</tables>",
                "<table name=\"Labels\" report_type=\"Campaign\"><fields><field id=\"CampaignName\" /><field id=\"CampaignLabel\" /></fields></table></tables>"));
            // The finally block removes the edited copies even when an assertion fails, so the
            // other tests sharing this server do not read them.
            try
            {
                using (var client = server.Connect())
                {
                    // Reads one account only, so the expected output is a single row.
                    var parameters = Parameters(new {RefreshToken = RefreshToken(client), StartDate = "20160301", EndDate = "20160331", ManagedAccounts = new[] {"2000000002"}});
                    var query = new EtlQuery {Table = "Labels", Columns = client.GetTableSchema(client.OpenMetadata(Parameters(new { })), "", "Labels", null, false).Columns};
                    var block = client.ReadNextDataBlock(client.Open(parameters, query)).Values;
                    // Each row's two values are joined with a space. "Brand Brand" shows that both
                    // columns were filled from the same campaign name.
                    Assert.Equal(new[] {"Brand Brand"}, DataBlocks.Decode(block, false, "Campaign", "Label").Select(row => string.Join(" ", row.Values)));
                }
            }
            finally
            {
                // the connector copies its own definitions anew on next use
                File.Delete(folder + "Adwords.Fields.xml");
                File.Delete(folder + "Adwords.Tables.xml");
            }
        }
    }
}
