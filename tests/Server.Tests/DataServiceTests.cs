/*
 * Checks the data service of server processes started as class fixtures: Tcp with the Binary
 * protocol and Protobuf blocks, named pipes with the Compact protocol and Avro blocks, and TLS.
 * Each fact opens a client, calls the service, and decodes blocks with DataBlocks into rows keyed
 * by the Items columns. TcpServerTests also holds AssertDataRead and AssertUnloaded, which
 * PipesServerTests reuses. Facts that pass UnloadMarker to TestRows wait for the marker file,
 * which must read unloaded followed by a newline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Prism.ETL.Shared;
using Thrift;
using Xunit;
using static Server.Tests.ServerProcess;

namespace Server.Tests
{
    /// <summary>
    /// The data service of a started server, through the contracts' client: Tcp, Binary protocol, Protobuf blocks.
    /// </summary>
    public class TcpServerTests : IClassFixture<TcpServer>
    {
        private static readonly string[] items = {"Id", "Name", "Price", "At", "Note"};
        private readonly TcpServer server;

        public TcpServerTests(TcpServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Each get returns a new query, so a caller can change it without affecting other facts;
        /// ColumnOrder follows the items array.
        /// </summary>
        public static EtlQuery Items => new EtlQuery
        {
            Schema = "main", Table = "Items",
            Columns = items.Select((name, i) => new EtlColumnSchema {ColumnName = name, ColumnOrder = i, DbType = new[] {0, 12, 6, 4, 12}[i]}).ToList()
        };

        [Fact]
        public void Start_RegistersConnectorsOfTheContainersApiVersion_RefusesOthersWithTheReason()
        {
            // The connector that declares API version 9.0 is refused with this line, and its
            // OldRows folder is no longer present.
            Assert.Contains("Version mismatch. Connector api version [9.0] is different from supported : [1.0.0.0]", server.Log);
            Assert.False(Directory.Exists(Path.Combine(server.Root, "Connectors/OldRows")));
            // each assembly that fails to load is logged
            Assert.Contains($"File name: '{server.Root}/Connectors/Broken/A.dll'", server.Log);
            Assert.Contains($"File name: '{server.Root}/Connectors/Broken/B.dll'", server.Log);
            using (var client = server.Connect())
            {
                Assert.NotNull(client.OpenMetadata(Parameters("TestRows")));
                Assert.NotNull(client.OpenMetadata(Parameters("TestLive")));
                // A refused provider fails when opened, and any Thrift exception is accepted.
                Assert.ThrowsAny<TException>(() => client.OpenMetadata(Parameters("OldRows")));
            }
        }

        [Fact]
        public void Start_DataServiceThatCannotBeCreated_LogsWhy()
        {
            using (var broken = new HttpTransportServer())
            {
                broken.Stop();
                Assert.Contains("Thrift server failed", broken.Log);
                Assert.Contains("Transport Http is not supported.", broken.Log);
            }
        }

        /// <summary>
        /// Its data service's transport is one the server does not listen on: it waits for the log to tell so.
        /// </summary>
        private sealed class HttpTransportServer : ServerProcess
        {
            public HttpTransportServer() : base("Http", "Binary", "")
            {
            }

            /// <summary>
            /// Polls up to 40 times, 250 ms apart (10 s), until the log file exists and reports the
            /// failure, then returns whether or not it did. File.Exists is checked first, so Log is
            /// read only once the file is there.
            /// </summary>
            protected override void WaitUntilServing()
            {
                for (var i = 0; i < 40 && !(File.Exists(Path.Combine(Root, "Logs/ConnectorsContainer.log")) && Log.Contains("Thrift server failed")); i++)
                {
                    Thread.Sleep(250);
                }
            }
        }

        [Fact]
        public void MetadataSession_ServesSchemasDetailsAndPreviewCappedByMaxPreviewDataSize()
        {
            using (var client = server.Connect())
            {
                // Rows asks TestRows for 20 rows, and GetConnectorDetails reports it back as "20".
                var session = client.OpenMetadata(Parameters("TestRows", "Rows", "20"));
                Assert.Equal("20", client.GetConnectorDetails(session)["Rows"]);
                Assert.Equal(new List<string> {"main"}, client.GetDatabaseNames(session));
                Assert.Equal(items, client.GetAllTablesSchema(session, "main").Single().Columns.Select(c => c.ColumnName));
                var table = client.GetTableSchema(session, "main", "Items", null, false);
                Assert.Equal(new[] {0, 12, 6, 4, 12}, table.Columns.Select(c => c.DbType));

                // The preview asks for 100 of the 20 rows, yet only 7 come back, capped by
                // MaxPreviewDataSize. Row 6 is named row6, so rows count from 0.
                var preview = DataBlocks.Decode(client.GetPreviewData(session, Items, 100), false, "Id", "Name");
                Assert.Equal(7, preview.Count);
                Assert.Equal("row6", preview[6]["Name"]);

                // An unknown session id is refused with Wrong sessionId, not with a transport
                // error.
                var ex = Assert.Throws<InvalidRequestException>(() => client.GetDatabaseNames("no-such-session"));
                Assert.Contains("Wrong sessionId", ex.Why);
            }
        }

        [Fact]
        public void DataRead_PlainAndChunked_ProtobufRowsDecode()
        {
            AssertDataRead(server, false);
        }

        /// <summary>
        /// TestRows' blocks are one stream cut into pieces (Plain, the setting); TestLive's stand alone (Chunked, from
        /// its descriptor): 40000 rows take more than one block of 1 MB either way.
        /// </summary>
        public static void AssertDataRead(ServerProcess server, bool avro)
        {
            foreach (var provider in new[] {"TestRows", "TestLive"})
            {
                using (var client = server.Connect())
                {
                    // Each provider gets its own client and a session that reads 40000 rows.
                    var session = client.Open(Parameters(provider, "Rows", "40000"), Items);
                    var blocks = new List<byte[]>();
                    DataResult result;
                    do
                    {
                        result = client.ReadNextDataBlock(session);
                        if (result.HasData)
                        {
                            blocks.Add(result.Values);
                        }
                    } while (result.HasMore);

                    Assert.True(blocks.Count > 1);
                    var rows = provider == "TestRows"
                        ? DataBlocks.Decode(blocks.SelectMany(b => b).ToArray(), avro, items)
                        : blocks.SelectMany(b => DataBlocks.Decode(b, avro, items)).ToList();
                    Assert.Equal(40000, rows.Count);
                    // Row 12345 holds Id 12345, Price 12345 × 1.5 = 18517.5, and At 1577836800000
                    // + 12345 × 60000 = 1578577500000 ms. Its Note is null, while row 12344's is
                    // note12344.
                    Assert.Equal(12345L, rows[12345]["Id"]);
                    Assert.Equal("row12345", rows[12345]["Name"]);
                    Assert.Equal(12345 * 1.5, rows[12345]["Price"]);
                    Assert.Equal(1577836800000L + 12345 * 60000L, rows[12345]["At"]);
                    Assert.Null(rows[12345]["Note"]);
                    Assert.Equal("note12344", rows[12344]["Note"]);
                }
            }
        }

        [Fact]
        public void DataRead_QueryWithoutColumns_TakesThemFromTheFirstRow()
        {
            using (var client = server.Connect())
            {
                // The query names no columns, so the block's fields are decoded as Column1 to
                // Column5. Row 1 matches row 1 of Items, 60000 ms after the base time.
                var session = client.Open(Parameters("TestRows", "Rows", "2"), new EtlQuery {Table = "Items"});
                var block = client.ReadNextDataBlock(session).Values;
                var rows = DataBlocks.Decode(block, false, "Column1", "Column2", "Column3", "Column4", "Column5");
                Assert.Equal(new object[] {1L, "row1", 1.5, 1577836860000L, null}, rows[1].Values);
            }
        }

        [Fact]
        public void DataRead_ConnectorError_ReachesTheClient()
        {
            using (var client = server.Connect())
            {
                var session = client.Open(Parameters("TestRows", "Rows", "10", "FailAt", "5"), Items);
                var ex = Assert.Throws<InvalidRequestException>(() =>
                {
                    // Blocks are read until the connector's failure at row 5 surfaces as an
                    // InvalidRequestException carrying its message.
                    while (client.ReadNextDataBlock(session).HasMore)
                    {
                    }
                });
                Assert.Equal("row 5 is broken", ex.Why);
            }
        }

        /// <summary>
        /// MaxBufferSize is 1 here, so the reader waits on the queue with most of the rows unread when the client closes.
        /// </summary>
        [Fact]
        public void CloseConnection_EndsTheSession_UnloadsTheConnectorsDomain()
        {
            var marker = Path.Combine(server.Root, "close.marker");
            using (var client = server.Connect())
            {
                var session = client.Open(Parameters("TestRows", "Rows", "200000", "UnloadMarker", marker), Items);
                // The first block reports that more follows, so the session is closed in the
                // middle of the read.
                Assert.True(client.ReadNextDataBlock(session).HasMore);
                client.CloseConnection(session);
                AssertUnloaded(marker);
                // After closing, the session id is refused.
                Assert.Throws<InvalidRequestException>(() => client.ReadNextDataBlock(session));
            }
        }

        [Fact]
        public void OpenMetadata_ConnectorRefuses_UnloadsTheConnectorsDomain()
        {
            var marker = Path.Combine(server.Root, "refused.marker");
            using (var client = server.Connect())
            {
                // A connector that refuses the sign-in still has its domain unloaded.
                var ex = Assert.Throws<InvalidRequestException>(() => client.OpenMetadata(Parameters("TestRows", "UnloadMarker", marker, "Password", "guess")));
                Assert.Equal("Wrong password", ex.Why);
                AssertUnloaded(marker);
            }
        }

        public static void AssertUnloaded(string marker)
        {
            // Waits up to 100 × 100 ms (10 s) for the marker; if it never appears, ReadAllText
            // throws and fails the fact.
            for (var i = 0; i < 100 && !File.Exists(marker); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("unloaded\n", File.ReadAllText(marker));
        }

        [Fact]
        public void LiveExtension_ManifestTestAndCount_NotSupportedWithoutIt()
        {
            using (var client = server.Connect())
            {
                Assert.Equal("{\"tables\":[\"Items\"]}", client.GetManifest("TestLive"));
                // No exception means TestLive accepted the password secret.
                client.TestConnection(Parameters("TestLive", "Password", "secret"));
                var wrong = Assert.Throws<InvalidParametersException>(() => client.TestConnection(Parameters("TestLive", "Password", "guess")));
                // A wrong password comes back as InvalidCredentials, naming the Password
                // parameter.
                Assert.Equal(ConnectionErrorCode.InvalidCredentials, wrong.ErrorCode);
                Assert.Equal("Password", wrong.WrongParameter);
                Assert.Equal(42, client.Count(Parameters("TestLive", "Rows", "42"), Items));

                // TestRows lacks these extensions. GetManifest answers Not supported. through an
                // InvalidRequestException, while TestConnection and Count answer it through an
                // InvalidParametersException.
                Assert.Equal("Not supported.", Assert.Throws<InvalidRequestException>(() => client.GetManifest("TestRows")).Why);
                Assert.Equal("Not supported.", Assert.Throws<InvalidParametersException>(() => client.TestConnection(Parameters("TestRows"))).ErrorMessage);
                Assert.Equal("Not supported.", Assert.Throws<InvalidParametersException>(() => client.Count(Parameters("TestRows"), Items)).ErrorMessage);
            }
        }
    }

    /// <summary>
    /// Named pipes, Compact protocol, Avro blocks, sessions of six seconds.
    /// </summary>
    public class PipesServerTests : IClassFixture<PipesServer>
    {
        private readonly PipesServer server;

        public PipesServerTests(PipesServer server)
        {
            this.server = server;
        }

        [Fact]
        public void DataRead_PlainAndChunked_AvroRowsDecode()
        {
            TcpServerTests.AssertDataRead(server, true);
        }

        [Fact]
        public void SessionTimeout_EndsTheSession_UnloadsTheConnectorsDomain()
        {
            var marker = Path.Combine(server.Root, "timeout.marker");
            using (var client = server.Connect())
            {
                var session = client.OpenMetadata(Parameters("TestRows", "UnloadMarker", marker));
                // Nine seconds is well past the six-second session, so the session has ended by
                // the next call.
                Thread.Sleep(9000);
                // Any Thrift exception is accepted here.
                Assert.ThrowsAny<TException>(() => client.GetDatabaseNames(session));
                TcpServerTests.AssertUnloaded(marker);
            }
        }
    }

    public class TlsServerTests : IClassFixture<TlsServer>
    {
        private readonly TlsServer server;

        public TlsServerTests(TlsServer server)
        {
            this.server = server;
        }

        [Fact]
        public void Tls_CertificateFromTheSettings_ServesTheDataService()
        {
            using (var client = server.Connect())
            {
                // A single metadata call over TLS shows that the service is served with the
                // certificate from the settings.
                var session = client.OpenMetadata(Parameters("TestRows"));
                Assert.Equal(new List<string> {"main"}, client.GetDatabaseNames(session));
            }
        }
    }
}
