// The data service of the connectors container: connection tests, manifests and counts of live connectors, data read
// in blocks, and metadata sessions. The C# beside it (DataReaderService.cs) is written by hand to this IDL.
namespace netstd Prism.ETL.Shared
namespace py prism_etl_shared

enum ConnectionErrorCode {
  UNSPECIFIED = 0,
  Incomplete = 1,
  NotSupported = 2,
  Success = 3,
  InvalidOperation = 4,
  InvalidCredentials = 5,
  InvalidParameter = 6,
  ServerError = 7,
  NetworkError = 8,
  Timeout = 9,
  Other = 10
}

enum EtlComparisonOperator {
  EqualTo = 0,
  NotEqualTo = 1,
  GreaterThan = 2,
  GreaterThanOrEqualTo = 3,
  LessThan = 4,
  LessThanOrEqualTo = 5,
  NotAnOperator = 6
}

// Connection settings by name; "ProviderType" names the connector.
struct ConnectionParameters {
  1: map<string, string> Parameters
}

struct EtlColumnSchema {
  1: string ColumnName,
  2: i32 ColumnOrder,
  // a System.Data.SqlDbType value (BigInt = 0, Int = 8, NVarChar = 12, DateTime = 4, ...)
  3: i32 DbType,
  4: i32 Size,
  5: i32 Precision,
  6: i32 Scale
}

// The filter of an incremental read; one expected value is set, by the column's type.
struct EtlWhereColumn {
  1: string ColumnName,
  2: EtlComparisonOperator Operator,
  3: optional i64 ExpectedValueLong,
  // a decimal in invariant culture, e.g. "12.50"
  4: optional string ExpectedValueDecimal,
  5: optional string ExpectedValueString,
  // milliseconds since 1970-01-01T00:00:00Z
  6: optional i64 ExpectedValueTimeStamp
}

struct EtlQuery {
  1: string Schema,
  2: string Table,
  3: string SqlExpression,
  4: list<EtlColumnSchema> Columns,
  5: optional EtlWhereColumn WhereColumn
}

// Parent-child link between two tables; the column lists pair up by index.
struct EtlTableRelation {
  1: string ParentTable,
  2: string ChildTable,
  3: list<string> ParentColumns,
  4: list<string> ChildColumns
}

struct EtlTableSchema {
  1: string Catalog,
  2: string SchemaName,
  3: string TableName,
  4: string TableType,
  5: list<EtlColumnSchema> Columns,
  6: optional list<EtlTableRelation> Relations
}

struct DataResult {
  1: bool HasMore,
  2: bool HasData,
  3: binary Values
}

exception InvalidRequestException {
  1: string Why,
  2: string Trace
}

exception InvalidParametersException {
  1: ConnectionErrorCode ErrorCode,
  2: string ErrorMessage,
  3: string Trace,
  4: string WrongParameter,
  5: string DbSourceErrorMessage
}

exception TimedOutException {
}

service DataReaderService {
  string GetManifest(1: string serviceName) throws (1: InvalidRequestException ire),
  void TestConnection(1: ConnectionParameters parameters) throws (1: InvalidRequestException ire, 2: InvalidParametersException ipe),
  i64 Count(1: ConnectionParameters parameters, 2: EtlQuery query) throws (1: InvalidRequestException ire, 2: InvalidParametersException ipe),
  // opens a data read session and returns its id
  string Open(1: ConnectionParameters parameters, 2: EtlQuery query) throws (1: InvalidRequestException ire),
  DataResult ReadNextDataBlock(1: string sessionId) throws (1: InvalidRequestException ire, 2: TimedOutException te),
  void CloseConnection(1: string sessionId),
  // opens a metadata session and returns its id
  string OpenMetadata(1: ConnectionParameters parameters) throws (1: InvalidRequestException ire),
  map<string, string> GetConnectorDetails(1: string sessionId) throws (1: InvalidRequestException ire),
  list<string> GetDatabaseNames(1: string sessionId) throws (1: InvalidRequestException ire),
  binary GetPreviewData(1: string sessionId, 2: EtlQuery query, 3: i32 numberOfRows) throws (1: InvalidRequestException ire),
  list<EtlTableSchema> GetAllTablesSchema(1: string sessionId, 2: string schemaName) throws (1: InvalidRequestException ire),
  EtlTableSchema GetTableSchema(1: string sessionId, 2: string schemaName, 3: string tableName, 4: string sql, 5: bool fetchRelations) throws (1: InvalidRequestException ire)
}
