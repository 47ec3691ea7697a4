// Written by hand to DataReaderService.thrift (no C# generator for this Thrift API here); keep the two in step.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Thrift;
using Thrift.Protocol;

namespace Prism.ETL.Shared
{
    /// <summary>
    /// Sent over the wire as numbers. ParameterConvert matches Base error codes to these by name,
    /// and a name missing here becomes UNSPECIFIED (0).
    /// </summary>
    public enum ConnectionErrorCode
    {
        UNSPECIFIED = 0, Incomplete = 1, NotSupported = 2, Success = 3, InvalidOperation = 4, InvalidCredentials = 5,
        InvalidParameter = 6, ServerError = 7, NetworkError = 8, Timeout = 9, Other = 10
    }

    /// <summary>
    /// ParameterConvert casts these to the Base ComparisonOperator by number, so the explicit
    /// values here fix that mapping; NotAnOperator is 6.
    /// </summary>
    public enum EtlComparisonOperator
    {
        EqualTo = 0, NotEqualTo = 1, GreaterThan = 2, GreaterThanOrEqualTo = 3, LessThan = 4, LessThanOrEqualTo = 5, NotAnOperator = 6
    }

    /// <summary>Parameters is typed by its interface, so LanguageExt's TryGetValue(key) picks one overload on it.</summary>
    [Serializable]
    public class ConnectionParameters : ThriftStruct
    {
        /// <summary>
        /// May be null: ToBase turns a null Parameters into an empty dictionary.
        /// </summary>
        [ThriftField(1)] public IDictionary<string, string> Parameters { get; set; }
    }

    /// <summary>
    /// Used both in incoming queries and in outgoing table schemas: ToBase casts DbType to
    /// SqlDbType, and ToThrift writes it back as an int.
    /// </summary>
    [Serializable]
    public class EtlColumnSchema : ThriftStruct
    {
        [ThriftField(1)] public string ColumnName { get; set; }
        [ThriftField(2)] public int ColumnOrder { get; set; }
        /// <summary>A System.Data.SqlDbType value.</summary>
        [ThriftField(3)] public int DbType { get; set; }
        /// <summary>
        /// Size, Precision and Scale are copied unchanged in both directions.
        /// </summary>
        [ThriftField(4)] public int Size { get; set; }
        [ThriftField(5)] public int Precision { get; set; }
        [ThriftField(6)] public int Scale { get; set; }
    }

    /// <summary>
    /// The expected value comes in one of four nullable fields. ToBase parses the decimal text and
    /// turns the timestamp into a UTC DateTime; the long and the string pass through as they are.
    /// </summary>
    [Serializable]
    public class EtlWhereColumn : ThriftStruct
    {
        [ThriftField(1)] public string ColumnName { get; set; }
        [ThriftField(2)] public EtlComparisonOperator Operator { get; set; }
        [ThriftField(3)] public long? ExpectedValueLong { get; set; }
        /// <summary>A decimal in invariant culture.</summary>
        [ThriftField(4)] public string ExpectedValueDecimal { get; set; }
        [ThriftField(5)] public string ExpectedValueString { get; set; }
        /// <summary>Milliseconds since 1970-01-01T00:00:00Z.</summary>
        [ThriftField(6)] public long? ExpectedValueTimeStamp { get; set; }
    }

    /// <summary>
    /// Schema, Table and SqlExpression pass to Base unchanged; a null Columns becomes an empty
    /// list, and a null WhereColumn stays null.
    /// </summary>
    [Serializable]
    public class EtlQuery : ThriftStruct
    {
        [ThriftField(1)] public string Schema { get; set; }
        [ThriftField(2)] public string Table { get; set; }
        [ThriftField(3)] public string SqlExpression { get; set; }
        [ThriftField(4)] public List<EtlColumnSchema> Columns { get; set; }
        [ThriftField(5)] public EtlWhereColumn WhereColumn { get; set; }
    }

    /// <summary>
    /// Filled by ToThrift from each Base relation; the table's Relations list is null when the Base
    /// table had none.
    /// </summary>
    [Serializable]
    public class EtlTableRelation : ThriftStruct
    {
        [ThriftField(1)] public string ParentTable { get; set; }
        [ThriftField(2)] public string ChildTable { get; set; }
        [ThriftField(3)] public List<string> ParentColumns { get; set; }
        [ThriftField(4)] public List<string> ChildColumns { get; set; }
    }

    [Serializable]
    public class EtlTableSchema : ThriftStruct
    {
        [ThriftField(1)] public string Catalog { get; set; }
        [ThriftField(2)] public string SchemaName { get; set; }
        [ThriftField(3)] public string TableName { get; set; }
        [ThriftField(4)] public string TableType { get; set; }
        [ThriftField(5)] public List<EtlColumnSchema> Columns { get; set; }
        [ThriftField(6)] public List<EtlTableRelation> Relations { get; set; }
    }

    /// <summary>
    /// HasMore and HasData are separate flags, so a reply can report that more is coming while
    /// carrying no data.
    /// </summary>
    [Serializable]
    public class DataResult : ThriftStruct
    {
        [ThriftField(1)] public bool HasMore { get; set; }
        [ThriftField(2)] public bool HasData { get; set; }
        [ThriftField(3)] public byte[] Values { get; set; }
    }

    [Serializable]
    public class InvalidRequestException : ThriftException
    {
        public InvalidRequestException() { }
        /// <summary>
        /// Why goes both to the base constructor and into the field, so Message gives the same text
        /// from either.
        /// </summary>
        public InvalidRequestException(string why) : base(why) { Why = why; }
        protected InvalidRequestException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        [ThriftField(1)] public string Why { get; set; }
        [ThriftField(2)] public string Trace { get; set; }
        public override string Message => Why ?? base.Message;
    }

    [Serializable]
    public class InvalidParametersException : ThriftException
    {
        public InvalidParametersException() { }
        /// <summary>
        /// The message goes to both the base and ErrorMessage. ParameterConvert.ToThrift instead
        /// uses the parameterless constructor and sets the fields itself.
        /// </summary>
        public InvalidParametersException(ConnectionErrorCode errorCode, string errorMessage) : base(errorMessage) { ErrorCode = errorCode; ErrorMessage = errorMessage; }
        protected InvalidParametersException(SerializationInfo info, StreamingContext context) : base(info, context) { }
        [ThriftField(1)] public ConnectionErrorCode ErrorCode { get; set; }
        [ThriftField(2)] public string ErrorMessage { get; set; }
        [ThriftField(3)] public string Trace { get; set; }
        [ThriftField(4)] public string WrongParameter { get; set; }
        [ThriftField(5)] public string DbSourceErrorMessage { get; set; }
        public override string Message => ErrorMessage ?? base.Message;
    }

    /// <summary>
    /// Has no fields; only ReadNextDataBlock lists it in its Throws.
    /// </summary>
    [Serializable]
    public class TimedOutException : ThriftException
    {
        public TimedOutException() { }
        protected TimedOutException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }

    public class DataReaderService
    {
        /// <summary>
        /// Some calls take connection parameters directly and others take a session id string;
        /// CloseConnection is the only session call that declares no exception.
        /// </summary>
        public interface Iface
        {
            [Throws(typeof(InvalidRequestException))]
            string GetManifest(string serviceName);
            /// <summary>
            /// Besides InvalidRequestException, TestConnection and Count can report
            /// InvalidParametersException, which carries an error code and the name of the wrong
            /// parameter.
            /// </summary>
            [Throws(typeof(InvalidRequestException), typeof(InvalidParametersException))]
            void TestConnection(ConnectionParameters parameters);
            [Throws(typeof(InvalidRequestException), typeof(InvalidParametersException))]
            long Count(ConnectionParameters parameters, EtlQuery query);
            [Throws(typeof(InvalidRequestException))]
            string Open(ConnectionParameters parameters, EtlQuery query);
            [Throws(typeof(InvalidRequestException), typeof(TimedOutException))]
            DataResult ReadNextDataBlock(string sessionId);
            void CloseConnection(string sessionId);
            [Throws(typeof(InvalidRequestException))]
            string OpenMetadata(ConnectionParameters parameters);
            [Throws(typeof(InvalidRequestException))]
            Dictionary<string, string> GetConnectorDetails(string sessionId);
            [Throws(typeof(InvalidRequestException))]
            List<string> GetDatabaseNames(string sessionId);
            /// <summary>
            /// Returns raw bytes rather than a DataResult, so it has no HasMore or HasData flags.
            /// </summary>
            [Throws(typeof(InvalidRequestException))]
            byte[] GetPreviewData(string sessionId, EtlQuery query, int numberOfRows);
            [Throws(typeof(InvalidRequestException))]
            List<EtlTableSchema> GetAllTablesSchema(string sessionId, string schemaName);
            /// <summary>
            /// Relations in the returned schema may be null, since ToThrift leaves it null when the
            /// Base table has none.
            /// </summary>
            [Throws(typeof(InvalidRequestException))]
            EtlTableSchema GetTableSchema(string sessionId, string schemaName, string tableName, string sql, bool fetchRelations);
        }

        /// <summary>
        /// Follows the same pattern as ConnectorService.Client: the name and arguments go to Call,
        /// and the result is cast. Count unboxes to long, so a boxed value of any other numeric
        /// type throws InvalidCastException.
        /// </summary>
        public class Client : ThriftClient, Iface
        {
            public Client(TProtocol prot) : this(prot, prot) { }
            public Client(TProtocol iprot, TProtocol oprot) : base(iprot, oprot, typeof(Iface)) { }

            public string GetManifest(string serviceName) => (string)Call(nameof(GetManifest), serviceName);
            public void TestConnection(ConnectionParameters parameters) => Call(nameof(TestConnection), parameters);
            public long Count(ConnectionParameters parameters, EtlQuery query) => (long)Call(nameof(Count), parameters, query);
            public string Open(ConnectionParameters parameters, EtlQuery query) => (string)Call(nameof(Open), parameters, query);
            public DataResult ReadNextDataBlock(string sessionId) => (DataResult)Call(nameof(ReadNextDataBlock), sessionId);
            public void CloseConnection(string sessionId) => Call(nameof(CloseConnection), sessionId);
            public string OpenMetadata(ConnectionParameters parameters) => (string)Call(nameof(OpenMetadata), parameters);
            public Dictionary<string, string> GetConnectorDetails(string sessionId) => (Dictionary<string, string>)Call(nameof(GetConnectorDetails), sessionId);
            public List<string> GetDatabaseNames(string sessionId) => (List<string>)Call(nameof(GetDatabaseNames), sessionId);
            public byte[] GetPreviewData(string sessionId, EtlQuery query, int numberOfRows) => (byte[])Call(nameof(GetPreviewData), sessionId, query, numberOfRows);
            public List<EtlTableSchema> GetAllTablesSchema(string sessionId, string schemaName) => (List<EtlTableSchema>)Call(nameof(GetAllTablesSchema), sessionId, schemaName);
            public EtlTableSchema GetTableSchema(string sessionId, string schemaName, string tableName, string sql, bool fetchRelations) =>
                (EtlTableSchema)Call(nameof(GetTableSchema), sessionId, schemaName, tableName, sql, fetchRelations);
        }

        public class Processor : ThriftProcessor
        {
            /// <summary>
            /// Takes an Iface implementation and hands ThriftProcessor the same interface type that
            /// the client uses.
            /// </summary>
            public Processor(Iface iface) : base(iface, typeof(Iface)) { }
        }
    }
}
