/*
 * Round-trip tests for the two Thrift services. Each test starts a TThreadPoolServer around a
 * recording handler and connects a generated client over a socket or a named pipe. It then checks
 * that arguments reach the handler intact and that results, declared exceptions and application
 * errors come back to the caller. DataServer and ManagementServer fix the transport and protocol
 * on the server side, so every client here must be built with the matching protocol, and with
 * framing for the management service. The last test generates a Python client from the IDL files
 * and runs it against three servers at once, using Run to launch the external tools.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Fenbeno.Connectors.Container.Management;
using Prism.ETL.Shared;
using Thrift.Protocol;
using Thrift.Server;
using Thrift.Transport;
using Xunit;

namespace Thrift.Tests
{
    public class ServiceRoundTripTests
    {
        /// <summary>
        /// The directory of the test assembly: the idl folder and client.py are looked up under it,
        /// so both have to be copied next to the built tests.
        /// </summary>
        private static readonly string Here = Path.GetDirectoryName(typeof(ServiceRoundTripTests).Assembly.Location);

        // Built as the container builds its data service: buffered transport, the configured protocol, event handler.
        private static TThreadPoolServer DataServer(EchoReader handler, TServerTransport transport, TProtocolFactory protocol)
        {
            // The same protocol factory serves input and output, so a client must speak exactly
            // that protocol; the server's own messages go to standard error.
            var server = new TThreadPoolServer(new DataReaderService.Processor(handler), transport, new TTransportFactory(), new TTransportFactory(),
                protocol, protocol, 10, 100, s => Console.Error.WriteLine(s));
            // The handler doubles as the server event handler, so it sees the connection lifecycle
            // that the first test checks through handler.Events.
            server.setEventHandler(handler);
            return server;
        }

        // Built as the container builds its management service and as the update tool connects to it.
        private static TThreadPoolServer ManagementServer(ConnectorList handler, int port) =>
            new TThreadPoolServer(new ConnectorService.Processor(handler), new TServerSocket(port), new TFramedTransport.Factory(), new TBinaryProtocol.Factory());

        [Fact]
        public void DataService_OverSocketWithBinaryProtocol_CarriesCallsResultsAndExceptions()
        {
            var handler = new EchoReader();
            // Each test takes its own free port, so servers from separate tests do not collide.
            int port = Running.FreePort();
            using (new Running(DataServer(handler, new TServerSocket(port), new TBinaryProtocol.Factory())))
            {
                var transport = Running.Open(new TSocket("127.0.0.1", port));
                var client = new DataReaderService.Client(new TBinaryProtocol(transport));
                // The Password entry lets the handler reject a changed value later; this same
                // dictionary is edited further down to make TestConnection fail.
                var parameters = new ConnectionParameters { Parameters = new Dictionary<string, string> { ["ProviderType"] = "csv", ["Password"] = "secret" } };
                // Size -1 and ExpectedValueLong -5 check that negative numbers survive the
                // encoding; the timestamp and string left unset must arrive as null.
                var query = new EtlQuery
                {
                    Schema = "dbo", Table = "Orders",
                    Columns = new List<EtlColumnSchema> { new EtlColumnSchema { ColumnName = "Amount", ColumnOrder = 2, DbType = 5, Size = -1, Precision = 18, Scale = 2 } },
                    WhereColumn = new EtlWhereColumn { ColumnName = "Id", Operator = EtlComparisonOperator.GreaterThan, ExpectedValueLong = -5 }
                };

                // The handler keeps the last arguments it received, so the assertions that follow
                // compare what the server deserialized with what was sent.
                Assert.Equal("session-csv", client.Open(parameters, query));
                Assert.Equal(parameters.Parameters, handler.LastParameters.Parameters);
                var column = handler.LastQuery.Columns.Single();
                Assert.Equal(("Amount", 2, 5, -1, 18, 2), (column.ColumnName, column.ColumnOrder, column.DbType, column.Size, column.Precision, column.Scale));
                var where = handler.LastQuery.WhereColumn;
                Assert.Equal((EtlComparisonOperator.GreaterThan, -5L, null, null), (where.Operator, where.ExpectedValueLong, where.ExpectedValueTimeStamp, where.ExpectedValueString));

                var block = client.ReadNextDataBlock("session-csv");
                Assert.True(block.HasMore && block.HasData);
                // The value 255 checks that a byte above 127 arrives unchanged in binary data.
                Assert.Equal(new byte[] { 0, 1, 2, 255 }, block.Values);
                var table = client.GetAllTablesSchema("s", "sales").Single();
                Assert.Equal(("sales", "Orders", 8), (table.SchemaName, table.TableName, table.Columns.Single().DbType));
                Assert.Equal(new[] { "CustomerId" }, table.Relations.Single().ChildColumns);
                Assert.Equal("s", client.GetConnectorDetails("s")["Session"]);

                // Declared exceptions reach the client with their fields; the connection stays usable.
                client.TestConnection(parameters);
                // The parameters object is reused, and only the changed password makes the next
                // TestConnection throw, which shows each call is read afresh.
                parameters.Parameters["Password"] = "guess";
                var ipe = Assert.Throws<InvalidParametersException>(() => client.TestConnection(parameters));
                Assert.Equal((ConnectionErrorCode.InvalidCredentials, "Wrong password", "Password"), (ipe.ErrorCode, ipe.ErrorMessage, ipe.WrongParameter));
                Assert.Throws<TimedOutException>(() => client.ReadNextDataBlock("expired"));
                var ire = Assert.Throws<InvalidRequestException>(() => client.ReadNextDataBlock("other"));
                Assert.Equal(("Wrong sessionId", "at ReadNextDataBlock"), (ire.Why, ire.Trace));

                // An undeclared exception comes back as an internal error, a null struct result as a missing result.
                var internalError = Assert.Throws<TApplicationException>(() => client.OpenMetadata(parameters));
                // The handler's own exception message becomes the TApplicationException message,
                // with type InternalError.
                Assert.Equal((TApplicationException.ExceptionType.InternalError, "Connector of type x is not supported"), (internalError.Type, internalError.Message));
                var missing = Assert.Throws<TApplicationException>(() => client.GetTableSchema("s", "dbo", null, null, false));
                Assert.Equal(TApplicationException.ExceptionType.MissingResult, missing.Type);
                // The manifest travels as a plain string, so the JSON text comes back exactly as
                // sent, without being parsed.
                Assert.Equal("{\"name\":\"csv\"}", client.GetManifest("csv"));

                // Closing the client ends the connection, and the server then deletes its context
                // on a server thread; Closed is therefore awaited for up to five seconds.
                transport.Close();
                Assert.True(handler.Closed.Wait(5000), "deleteContext after the client left");
                // Exactly three events in this order: preServe once at startup, then the creation
                // and deletion of a context for the single connection.
                Assert.Equal(new[] { "preServe", "create", "delete context" }, handler.Events);
            }
        }

        [Fact]
        public void DataService_OverNamedPipeWithCompactProtocol_ServesTwoClientsAndStops()
        {
            var handler = new EchoReader();
            // A unique pipe name keeps this run from meeting a pipe left over from another run.
            var pipe = "thrift-tests-" + Guid.NewGuid().ToString("N");
            var running = new Running(DataServer(handler, new TNamedPipeServerTransport(pipe), new TCompactProtocol.Factory()));
            // Both clients connect before any call is made, and the calls then alternate between
            // them, so the server must hold two open connections at once.
            var first = new DataReaderService.Client(new TCompactProtocol(Running.Open(new TNamedPipeClientTransport(pipe))));
            var second = new DataReaderService.Client(new TCompactProtocol(Running.Open(new TNamedPipeClientTransport(pipe))));

            var query = new EtlQuery { Columns = Enumerable.Range(0, 3).Select(i => new EtlColumnSchema()).ToList() };
            // -(2^40) - 3 is negative and needs more than 32 bits, so it exercises the compact
            // protocol's zigzag varint encoding of i64.
            Assert.Equal(-(1L << 40) - 3, first.Count(new ConnectionParameters(), query));
            Assert.Equal(Enumerable.Range(1, 20).Select(i => "db" + i), second.GetDatabaseNames("s"));
            Assert.Equal("with relations", first.GetTableSchema("s", "dbo", "Orders", "select 1", true).TableType);
            Assert.Equal("plain", second.GetTableSchema("s", "dbo", "Orders", null, false).TableType);
            // 300 elements is well past the 14 that fit in the short compact list header, so the
            // long form is used.
            Assert.Equal(300, first.GetPreviewData("s", query, 300).Length);
            Assert.Equal("Wrong sessionId", Assert.Throws<InvalidRequestException>(() => second.ReadNextDataBlock("none")).Why);

            // Both pipes are closed first; only then is Stop expected to make Serve return.
            first.Dispose();
            second.Dispose();
            Assert.True(running.Stop(), "Serve returns after Stop");
        }

        [Fact]
        public void ManagementService_OverFramedBinarySocket_AddsListsAndReportsFailures()
        {
            var handler = new ConnectorList();
            int port = Running.FreePort();
            using (new Running(ManagementServer(handler, port)))
            {
                var transport = new TSocket("localhost", port);
                // The socket is opened before it is wrapped, and the framed transport matches the
                // server's TFramedTransport.Factory.
                var client = new ConnectorService.Client(new TBinaryProtocol(new TFramedTransport(Running.Open(transport))));

                // Add takes a file name while Remove takes a provider name, so after these three
                // calls only salesforce remains in the list.
                client.Add("splunk.json");
                client.Add("salesforce.json");
                client.Remove("splunk");
                Assert.Equal(new[] { "salesforce" }, client.List().Select(c => c.Provider));
                Assert.Equal("Adding connector error: file x.txt does not exist.", Assert.Throws<AddConnectorException>(() => client.Add("x.txt")).Why);
                client.Close("session-1");
                // Only Close is recorded in Calls; Add, Remove and List leave no entry there.
                Assert.Equal(new[] { "Close session-1" }, handler.Calls);
                transport.Close();
            }
        }

        [Fact]
        public void PythonClientGeneratedFromTheIdl_CallsBothServicesInBothProtocols()
        {
            // The Python code goes into a fresh temporary folder. The thrift compiler must be on
            // PATH, and every IDL file must compile with exit code 0.
            var generated = Path.Combine(Path.GetTempPath(), "thrift-py-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(generated);
            foreach (var idl in Directory.GetFiles(Path.Combine(Here, "idl"), "*.thrift"))
                Assert.Equal(0, Run("thrift", $"--gen py -out \"{generated}\" \"{idl}\"").exitCode);

            var reader = new EchoReader();
            var connectors = new ConnectorList();
            // One connector is added up front so that the Python client's listing has a line to
            // print.
            connectors.Add("splunk.json");
            // Three servers run at once, and both data servers share one handler, so LastQuery
            // below holds whichever Python call came last.
            int binaryPort = Running.FreePort(), compactPort = Running.FreePort(), managementPort = Running.FreePort();
            using (new Running(DataServer(reader, new TServerSocket(binaryPort), new TBinaryProtocol.Factory())))
            using (new Running(DataServer(reader, new TServerSocket(compactPort), new TCompactProtocol.Factory())))
            using (new Running(ManagementServer(connectors, managementPort)))
            {
                // A connection is opened and closed on each port before Python starts, so the
                // script only runs once all three servers accept.
                foreach (var port in new[] { binaryPort, compactPort, managementPort }) Running.Open(new TSocket("127.0.0.1", port)).Close();
                // stdout and stderr come back joined, so a failed run shows the script's errors in
                // the assertion message.
                var (exitCode, output) = Run("/usr/bin/python3", $"\"{Path.Combine(Here, "client.py")}\" \"{generated}\" {binaryPort} {compactPort} {managementPort}");
                Assert.True(exitCode == 0, output);
                var orders = new[]
                {
                    "session-csv",
                    "True True 000102ff",
                    "Orders Customers Id 8",
                    "with relations",
                    "InvalidParametersException 5 Wrong password Password",
                    "TimedOutException",
                };
                // The same six lines are expected twice, once through the binary server and once
                // through the compact one, followed by the management listing.
                Assert.Equal(orders.Concat(orders).Concat(new[] { "splunk 1.0.0.0" }), output.Trim().Split('\n'));
                Assert.Equal("Orders", reader.LastQuery.Table);
                // LessThan arriving from the Python query shows that enum values keep their
                // meaning across languages.
                Assert.Equal(EtlComparisonOperator.LessThan, reader.LastQuery.WhereColumn.Operator);
            }
            // The folder is only deleted when every assertion above has passed.
            Directory.Delete(generated, true);
        }

        private static (int exitCode, string output) Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                // stderr is read asynchronously while stdout is read to its end, because reading
                // both synchronously can block once one pipe buffer fills.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output + error.Result);
            }
        }
    }
}
