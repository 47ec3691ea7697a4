/*
 * Maps the Thrift contract types to the connector Base types and back, with one extension method
 * for each direction. Incoming connection parameters and queries are copied into new Base objects:
 * null lists become empty, and the where column's decimal text and millisecond timestamp are
 * parsed. Outgoing table schemas and parameter exceptions are built field by field. Enums cross by
 * numeric value, except error codes, which match by name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Fenbeno.Connectors.Base;
using Prism.ETL.Shared;

namespace Fenbeno.Connectors.Container.Server
{
    /// <summary>
    /// Between the Thrift contracts and the Base types the connectors take.
    /// </summary>
    public static class ParameterConvert
    {
        /// <summary>
        /// The Unix epoch in UTC; ExpectedValueTimeStamp counts milliseconds from it.
        /// </summary>
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static Base.ConnectionParameters ToBase(this Prism.ETL.Shared.ConnectionParameters parameters)
        {
            // The entries are copied into a new dictionary, so later changes on one side don't
            // show on the other; a null map becomes an empty one.
            return new Base.ConnectionParameters
            {
                Parameters = new Dictionary<string, string>(parameters.Parameters ?? new Dictionary<string, string>())
            };
        }

        public static Query ToBase(this EtlQuery query)
        {
            // A null where column stays null in the Base query; otherwise each expected value is
            // carried over, and a null one stays null.
            var where = query.WhereColumn;
            return new Query
            {
                Schema = query.Schema,
                Table = query.Table,
                SqlExpression = query.SqlExpression,
                Columns = (query.Columns ?? new List<EtlColumnSchema>()).Select(column => new ColumnSchema
                {
                    ColumnName = column.ColumnName,
                    ColumnOrder = column.ColumnOrder,
                    DbType = (SqlDbType) column.DbType,
                    Size = column.Size,
                    Precision = column.Precision,
                    Scale = column.Scale
                }).ToList(),
                WhereColumn = where == null ? null : new WhereColumn
                {
                    // The operator is cast by number, so the Base enum's values have to line up
                    // with EtlComparisonOperator's. The decimal text parses in the invariant
                    // culture ("12.5" gives 12.5m, and malformed text throws FormatException). A
                    // timestamp of 1000 becomes 1970-01-01 00:00:01 UTC.
                    ColumnName = where.ColumnName,
                    Operator = (ComparisonOperator) where.Operator,
                    ExpectedValueLong = where.ExpectedValueLong,
                    ExpectedValueDecimal = where.ExpectedValueDecimal == null ? (decimal?) null : decimal.Parse(where.ExpectedValueDecimal, CultureInfo.InvariantCulture),
                    ExpectedValueString = where.ExpectedValueString,
                    ExpectedValueTimeStamp = where.ExpectedValueTimeStamp == null ? (DateTime?) null : epoch.AddMilliseconds(where.ExpectedValueTimeStamp.Value)
                }
            };
        }

        /// <summary>
        /// A null Columns goes out as an empty list, but a null Relations stays null; each DbType
        /// goes out as the SqlDbType's integer.
        /// </summary>
        public static EtlTableSchema ToThrift(this TableSchema table)
        {
            return new EtlTableSchema
            {
                Catalog = table.Catalog,
                SchemaName = table.SchemaName,
                TableName = table.TableName,
                TableType = table.TableType,
                Columns = (table.Columns ?? new List<ColumnSchema>()).Select(column => new EtlColumnSchema
                {
                    ColumnName = column.ColumnName,
                    ColumnOrder = column.ColumnOrder,
                    DbType = (int) column.DbType,
                    Size = column.Size,
                    Precision = column.Precision,
                    Scale = column.Scale
                }).ToList(),
                Relations = table.Relations?.Select(relation => new EtlTableRelation
                {
                    ParentTable = relation.ParentTable,
                    ChildTable = relation.ChildTable,
                    ParentColumns = relation.ParentColumns,
                    ChildColumns = relation.ChildColumns
                }).ToList()
            };
        }

        /// <summary>
        /// The error codes match by name; a code the contract lacks becomes UNSPECIFIED.
        /// </summary>
        public static Prism.ETL.Shared.InvalidParametersException ToThrift(this Base.InvalidParametersException ex)
        {
            // The bool that TryParse returns is ignored: on failure errorCode keeps its default 0,
            // which is UNSPECIFIED. The name match is case-sensitive.
            Enum.TryParse(ex.ErrorCode.ToString(), out Prism.ETL.Shared.ConnectionErrorCode errorCode);
            // Trace takes the Base exception's StackTrace, which is null if that exception was
            // never thrown.
            return new Prism.ETL.Shared.InvalidParametersException
            {
                ErrorCode = errorCode,
                ErrorMessage = ex.ErrorMessage,
                WrongParameter = ex.WrongParameter,
                DbSourceErrorMessage = ex.DbSourceErrorMessage,
                Trace = ex.StackTrace
            };
        }
    }
}
