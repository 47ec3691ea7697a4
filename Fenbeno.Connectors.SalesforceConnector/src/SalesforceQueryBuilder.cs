/*
 * Builds the SQL text the connector sends: fixed system-table queries for metadata, a schema
 * probe, a relations lookup, preview reads and full reads. Identifiers are wrapped in double
 * quotes, string literals have their single quotes doubled by EscapeLiteral, and numbers and dates
 * are formatted with the invariant culture. A full read can carry one WHERE condition taken from
 * the query's WhereColumn.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Fenbeno.Connectors.Base;

namespace Fenbeno.Connectors.SalesforceConnector
{
    internal static class SalesforceQueryBuilder
    {
        public static string BuildAllTablesSchemaQuery() => 
            "SELECT * FROM SYS_TABLES";
        
        /// <summary>
        /// Without custom SQL, this returns a 10-row probe of the table; custom SQL is returned
        /// unchanged.
        /// </summary>
        public static string BuildSchemaQuery(string table, string sql) => 
            string.IsNullOrWhiteSpace(sql) ? $"SELECT * FROM \"{table}\" LIMIT 10" : sql;
        
        /// <summary>
        /// The table name is embedded as an escaped literal, so a quote in it is doubled, as in
        /// O'Brien becoming O''Brien.
        /// </summary>
        public static string BuildRelationsQuery(string table) =>
            $"SELECT DISTINCT {SalesforceSchemaColumn.RelatedField.ToUpperInvariant()},{SalesforceSchemaColumn.TableName.ToUpperInvariant()},{SalesforceSchemaColumn.Field.ToUpperInvariant()} " +
            $"FROM SYS_TABLE_CONSTRAINTS AS C, SYS_REFERENTIAL_CONSTRAINTS AS R " +
            $"WHERE C.CONSTRAINT_NAME = R.CONSTRAINT_NAME AND R.RELATED_OBJECT = '{EscapeLiteral(table)}'";
            
        /// <summary>
        /// For custom SQL, the first "LIMIT n" (any case) is replaced with the preview count;
        /// without one, the limit is appended after a trailing semicolon is dropped, so SQL ending
        /// in a trailing clause gets a limit after it.
        /// </summary>
        public static string BuildPreviewQuery(Query query, int rowCount)
        {
            if (string.IsNullOrWhiteSpace(query.SqlExpression))
            {
                // Columns are listed in query order; for example, Id and Name from Account with
                // rowCount 50 give SELECT "Id", "Name" FROM "Account" LIMIT 50.
                var sql = $"SELECT {string.Join(", ", query.Columns.Select(column => $"\"{column.ColumnName}\""))} FROM \"{query.Table}\" LIMIT {rowCount}";
                SalesforceDataConnectorLogger.Info("BuildPreviewQuery", $"Query: {sql}");
                return sql;
            }

            // Only "LIMIT <digits>" counts as a limit, not "limit" inside a name.
            var sqlExpression = Regex.IsMatch(query.SqlExpression, "(?i)(limit)[\\s]+(?-i)\\d+") ? 
                Regex.Replace(query.SqlExpression, "(?i)(limit)[\\s]+(?-i)\\d+", $"LIMIT {rowCount}") :
                $"{query.SqlExpression.TrimEnd().TrimEnd(';')} LIMIT {rowCount}";
            // Regex.Replace rewrites every match, so SQL containing two LIMIT clauses gets
            // rowCount in both. On the append path, "SELECT Id FROM Account; " with rowCount 20
            // becomes "SELECT Id FROM Account LIMIT 20".
            SalesforceDataConnectorLogger.Info("BuildPreviewQuery", $"Custom Query: {sqlExpression}");
            return sqlExpression;
        }
        
        /// <summary>
        /// Produces the full read with no row limit and at most one WHERE condition.
        /// </summary>
        public static string BuildQuery(Query query)
        {
            var sql = BuildTableSql(query);
            SalesforceDataConnectorLogger.Info("BuildQuery", sql);
            return sql;
        }

        private static string BuildTableSql(Query query)
        {
            var sql = $"SELECT {string.Join(", ", query.Columns.Select(column => $"\"{column.ColumnName}\""))} FROM \"{query.Table}\"";
            if (query.WhereColumn != null)
            {
                sql += BuildWhereClause(query);
            }

            return sql;
        }

        private static string BuildWhereClause(Query query)
        {
            var filterColumn = query.WhereColumn;
            if (filterColumn == null)
            {
                return string.Empty;
            }
            
            // The filter column must be among the selected columns, matched case-insensitively. If
            // it is not, no WHERE clause is added and the whole table is read.
            var column = query.Columns.FirstOrDefault(c => c.ColumnName.Equals(filterColumn.ColumnName, StringComparison.CurrentCultureIgnoreCase));
            if (column == null)
            {
                return string.Empty;
            }
            var sqlOperator = string.Empty;
            // An unknown operator throws ArgumentOutOfRangeException, which OpenQuery rethrows as
            // a plain Exception.
            switch (filterColumn.Operator)
            {
                case ComparisonOperator.EqualTo:
                    sqlOperator = "=";
                    break;
                case ComparisonOperator.NotEqualTo:
                    sqlOperator = "<>";
                    break;
                case ComparisonOperator.GreaterThan:
                    sqlOperator = ">";
                    break;
                case ComparisonOperator.GreaterThanOrEqualTo:
                    sqlOperator = ">=";
                    break;
                case ComparisonOperator.LessThan:
                    sqlOperator = "<";
                    break;
                case ComparisonOperator.LessThanOrEqualTo:
                    sqlOperator = "<=";
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            string sql;
            // The cases below are chosen on the normalized type; any other type throws.
            var dbType = column.DbType.Normalize();
            switch (dbType)
            {
                case System.Data.SqlDbType.BigInt:
                case System.Data.SqlDbType.Int:
                case System.Data.SqlDbType.SmallInt:
                case System.Data.SqlDbType.TinyInt:
                    // A missing value becomes 0; for example, an Int column with GreaterThan and
                    // no value gives WHERE "X" > 0.
                    sql = $" WHERE \"{column.ColumnName}\" {sqlOperator} {filterColumn.ExpectedValueLong ?? 0}";
                    break;

                case System.Data.SqlDbType.Decimal:
                    // Invariant formatting keeps the decimal point as ".", as in 1.5, whatever the
                    // thread culture.
                    sql = $" WHERE \"{column.ColumnName}\" {sqlOperator} {(filterColumn.ExpectedValueDecimal ?? Decimal.Zero).ToString(CultureInfo.InvariantCulture)}";
                    break;

                case System.Data.SqlDbType.Text:
                    // A null text value drops the filter entirely instead of comparing with an
                    // empty string.
                    sql = filterColumn.ExpectedValueString == null
                        ? string.Empty
                        : $" WHERE \"{column.ColumnName}\" {sqlOperator} '{EscapeLiteral(filterColumn.ExpectedValueString)}'";
                    break;

                case System.Data.SqlDbType.Timestamp:
                    // A missing timestamp falls back to DateTime.MinValue, formatted with "s" as
                    // '0001-01-01T00:00:00'.
                    var dateTimeValue = DateTime.MinValue;
                    if (filterColumn.ExpectedValueTimeStamp.HasValue)
                    {
                        dateTimeValue = filterColumn.ExpectedValueTimeStamp.Value;
                    }
                    sql =
                        $" WHERE \"{column.ColumnName}\" {sqlOperator} '{dateTimeValue.ToString("s", CultureInfo.InvariantCulture)}' ";
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            return sql;
        }

        /// <summary>
        /// Null input stays null.
        /// </summary>
        private static string EscapeLiteral(string value) => value?.Replace("'", "''");
    }
}
