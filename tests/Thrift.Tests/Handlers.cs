/*
 * Supplies in-process Thrift services for tests. EchoReader answers data-service calls from their
 * arguments and records connection events, ConnectorList keeps connectors in a list, and Running
 * serves a TServer on a background thread. A test serves a handler, opens a client transport with
 * Running.Open, which retries until the server listens, and disposes the Running to stop it.
 * EchoReader's Events queue and Closed semaphore are filled from server threads, so a test can
 * wait on Closed after a client disconnects and then read the order of events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Fenbeno.Connectors.Container.Management;
using Prism.ETL.Shared;
using Thrift.Protocol;
using Thrift.Server;
using Thrift.Transport;

namespace Thrift.Tests
{
    /// <summary>A data service that answers from what it was sent, and notes its connections.</summary>
    public class EchoReader : DataReaderService.Iface, TServerEventHandler
    {
        /// <summary>
        /// Overwritten by each TestConnection and Open call, so only the latest parameters are
        /// kept.
        /// </summary>
        public ConnectionParameters LastParameters;
        public EtlQuery LastQuery;
        public readonly ConcurrentQueue<string> Events = new ConcurrentQueue<string>();
        /// <summary>
        /// Starts at zero and gains one on each deleteContext, so a test can wait for a connection
        /// to end.
        /// </summary>
        public readonly SemaphoreSlim Closed = new SemaphoreSlim(0);

        public string GetManifest(string serviceName) => "{\"name\":\"" + serviceName + "\"}";

        public void TestConnection(ConnectionParameters parameters)
        {
            LastParameters = parameters;
            // The indexer throws if no Password is sent; any value but secret gives
            // InvalidCredentials naming Password.
            if (parameters.Parameters["Password"] != "secret")
                throw new InvalidParametersException(ConnectionErrorCode.InvalidCredentials, "Wrong password") { WrongParameter = "Password" };
        }

        /// <summary>
        /// Returns a negative value beyond the 32-bit range. For example, 3 columns give
        /// -1099511627776 - 3 = -1099511627779.
        /// </summary>
        public long Count(ConnectionParameters parameters, EtlQuery query) => -(1L << 40) - query.Columns.Count;

        public string Open(ConnectionParameters parameters, EtlQuery query)
        {
            LastParameters = parameters;
            LastQuery = query;
            // For example, ProviderType csv gives session-csv, the only session ReadNextDataBlock
            // serves.
            return "session-" + parameters.Parameters["ProviderType"];
        }

        public DataResult ReadNextDataBlock(string sessionId)
        {
            // The check for expired comes first and gives TimedOutException; any other session
            // except session-csv gives InvalidRequestException with a trace.
            if (sessionId == "expired") throw new TimedOutException();
            if (sessionId != "session-csv") throw new InvalidRequestException("Wrong sessionId") { Trace = "at ReadNextDataBlock" };
            // Reports more data on every call, so a loop that reads until HasMore is false never
            // ends by itself.
            return new DataResult { HasMore = true, HasData = true, Values = new byte[] { 0, 1, 2, 255 } };
        }

        public void CloseConnection(string sessionId) => Events.Enqueue("close " + sessionId);

        /// <summary>
        /// Every metadata open throws NotSupportedException.
        /// </summary>
        public string OpenMetadata(ConnectionParameters parameters) => throw new NotSupportedException("Connector of type x is not supported");

        public Dictionary<string, string> GetConnectorDetails(string sessionId) => new Dictionary<string, string> { ["Version"] = "1.0", ["Session"] = sessionId };

        /// <summary>
        /// Twenty names, db1 to db20.
        /// </summary>
        public List<string> GetDatabaseNames(string sessionId) => Enumerable.Range(1, 20).Select(i => "db" + i).ToList();

        /// <summary>
        /// Returns numberOfRows zero bytes.
        /// </summary>
        public byte[] GetPreviewData(string sessionId, EtlQuery query, int numberOfRows) => new byte[numberOfRows];

        public List<EtlTableSchema> GetAllTablesSchema(string sessionId, string schemaName) => new List<EtlTableSchema>
        {
            new EtlTableSchema
            {
                SchemaName = schemaName, TableName = "Orders", TableType = "TABLE",
                Columns = new List<EtlColumnSchema> { new EtlColumnSchema { ColumnName = "Id", ColumnOrder = 1, DbType = 8 } },
                Relations = new List<EtlTableRelation>
                {
                    new EtlTableRelation { ParentTable = "Customers", ChildTable = "Orders", ParentColumns = new List<string> { "Id" }, ChildColumns = new List<string> { "CustomerId" } }
                }
            }
        };

        public EtlTableSchema GetTableSchema(string sessionId, string schemaName, string tableName, string sql, bool fetchRelations) =>
            tableName == null ? null : new EtlTableSchema { TableName = tableName, TableType = fetchRelations ? "with relations" : "plain" };

        public void preServe() => Events.Enqueue("preServe");
        public object createContext(TProtocol input, TProtocol output) { Events.Enqueue("create"); return "context"; }
        /// <summary>
        /// Closed is released after the event is queued, so a waiter already finds the delete event
        /// in Events.
        /// </summary>
        public void deleteContext(object serverContext, TProtocol input, TProtocol output) { Events.Enqueue("delete " + serverContext); Closed.Release(); }
        public void processContext(object serverContext, TTransport transport) { }
    }

    /// <summary>A management service over a list of connectors.</summary>
    public class ConnectorList : ConnectorService.Iface
    {
        public readonly List<ConnectorInfo> Connectors = new List<ConnectorInfo>();
        public readonly List<string> Calls = new List<string>();

        public void Add(string descrFile)
        {
            // Only names ending in .json are accepted; the provider is the name with every .json
            // removed, so Web.json gives Web.
            if (!descrFile.EndsWith(".json")) throw new AddConnectorException { Why = "Adding connector error: file " + descrFile + " does not exist." };
            Connectors.Add(new ConnectorInfo { Provider = descrFile.Replace(".json", ""), Version = "1.0.0.0", Folder = "/connectors" });
        }

        public void Update(string descrFile) { }
        public void Remove(string provider) => Connectors.RemoveAll(c => c.Provider == provider);
        /// <summary>
        /// Returns the list itself, so later Add and Remove calls show through it.
        /// </summary>
        public List<ConnectorInfo> List() => Connectors;
        public void Sync() { }
        public void Close(string sessionId) => Calls.Add("Close " + sessionId);
        public void BeginTrace() { }
        public void EndTrace() { }
    }

    /// <summary>Runs a server on its own thread until disposed.</summary>
    public sealed class Running : IDisposable
    {
        private readonly TServer server;
        private readonly Thread thread;

        public Running(TServer server)
        {
            this.server = server;
            // A background thread does not keep the test process alive if Stop is never called.
            thread = new Thread(server.Serve) { IsBackground = true };
            thread.Start();
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free loopback port, which is released
            // again before its number is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Opens the client transport, waiting for the server to listen.</summary>
        public static T Open<T>(T transport) where T : TTransport
        {
            for (int i = 0; ; i++)
            {
                // Makes up to 51 attempts 100 ms apart, about 5 seconds; after the last one the
                // TTransportException propagates. On success the same transport object is
                // returned, now open.
                try { transport.Open(); return transport; }
                catch (TTransportException) when (i < 50) { Thread.Sleep(100); }
            }
        }

        /// <summary>Stops the server and tells whether Serve returned.</summary>
        public bool Stop()
        {
            server.Stop();
            // Returns false if Serve has not returned within 5 seconds.
            return thread.Join(5000);
        }

        /// <summary>
        /// The result of the join is discarded here.
        /// </summary>
        public void Dispose() => Stop();
    }
}
