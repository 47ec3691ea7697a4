/*
 * Runs a custom SQL query as soon as it is constructed and exposes the result as an IDataReader in
 * which ordinal i means the query column whose ColumnOrder is i. The constructor creates, prepares
 * and executes a command on the caller's connection, then InitMapper matches the native schema
 * table to the query columns and fills orderMapper. Every ordinal-based getter translates through
 * orderMapper, while name lookups, the schema table and the row and result navigation pass
 * straight to the native reader.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using Devart.Data.Salesforce;
using Fenbeno.Connectors.Base;

namespace Fenbeno.Connectors.SalesforceConnector
{
    /// <summary>
    /// This class wraps SQL native reader to preserve mapping of SQL columns with metadata schema columns
    /// Native reader could have different column order from metadata schema columns
    /// </summary>
    internal class SalesforceCustomQueryReader : IDataReader
    {
        public int Depth => reader.Depth;
        public bool IsClosed => reader.IsClosed;
        /// <summary>
        /// This is the native field count, which can be larger than the number of query columns
        /// that GetValues copies.
        /// </summary>
        public int FieldCount => reader.FieldCount;
        public int RecordsAffected => reader.RecordsAffected;

        private readonly SalesforceCommand command;
        private readonly IDataReader reader;
        private readonly int columnsCount;
        /// <summary>
        /// Indexed by query ColumnOrder and holding the native ordinal. For example, if the query
        /// lists Id (order 0) and Name (order 1) but the native schema returns Name at 0 and Id at
        /// 1, the mapper is [1, 0]. A slot that no native column matches keeps 0 and so reads
        /// native column 0.
        /// </summary>
        private readonly int[] orderMapper;
        /// <summary>
        /// Sized to the native field count and reused on every GetValues call, so a full native row
        /// always fits.
        /// </summary>
        private readonly object[] currentRow;

        object IDataRecord.this[int i] => reader[orderMapper[i]];

        /// <summary>
        /// Names are not remapped; they are looked up directly in the native reader.
        /// </summary>
        object IDataRecord.this[string name] => reader[name];

        /// <summary>
        /// The connection must already be open. This instance owns the command and the reader it
        /// creates; the connection stays with the caller.
        /// </summary>
        public SalesforceCustomQueryReader(SalesforceConnection connection, Query query)
        {
            SalesforceDataConnectorLogger.Info("SalesforceCustomQueryReader", $"Query: '{query.SqlExpression}'.");
            command = connection.CreateCommand();
            command.CommandText = query.SqlExpression;
            command.Prepare();
            reader = command.ExecuteReader();

            columnsCount = query.Columns.Count;
            currentRow = new object[reader.FieldCount];
            // Sized by the number of query columns, so every ColumnOrder must lie in 0..count-1,
            // or the assignment in InitMapper throws IndexOutOfRangeException.
            orderMapper = new int[columnsCount];
            InitMapper(query);
        }

        private void InitMapper(Query query)
        {
            var schema = reader.GetSchemaTable();
            if (schema == null)
            {
                throw new Exception("Couldn't retrieve schema table.");
            }

            foreach (DataRow row in schema.Rows)
            {
                var name = row[SchemaTableColumn.ColumnName];
                var order = (int)row[SchemaTableColumn.ColumnOrdinal];
                // name is typed as object, so this calls string.Equals(object), which is an
                // ordinal, case-sensitive match. Native columns with no matching query column are
                // ignored, and duplicate query names resolve to the first one.
                var column = query.Columns.FirstOrDefault(c => c.ColumnName.Equals(name));
                if (column != null)
                {
                    orderMapper[column.ColumnOrder] = order;
                }
            }
        }

        public string GetName(int i) => reader.GetName(orderMapper[i]);
        public string GetDataTypeName(int i) => reader.GetDataTypeName(orderMapper[i]);
        public Type GetFieldType(int i) => reader.GetFieldType(orderMapper[i]);
        public int GetOrdinal(string name) => reader.GetOrdinal(name);
        public bool IsDBNull(int i) => reader.IsDBNull(orderMapper[i]);
        public DataTable GetSchemaTable() => reader.GetSchemaTable();
        public object GetValue(int i) => reader.GetValue(orderMapper[i]);
        
        /// <summary>
        /// Reads the whole native row into currentRow, then copies only the first columnsCount
        /// mapped values into values, which must hold at least that many. The return value is the
        /// native reader's count, not columnsCount.
        /// </summary>
        public int GetValues(object[] values)
        {
            var res = reader.GetValues(currentRow);
            for (var i = 0; i < columnsCount; i++)
            {
                values[i] = currentRow[orderMapper[i]];
            }
            return res;
        }

        public bool NextResult() => reader.NextResult();
        public bool Read() => reader.Read();

        /// <summary>
        /// Closing only the reader and, on Dispose, the command; the connection belongs to the
        /// connector that opened it.
        /// </summary>
        public void Close() => reader?.Close(); 
        /// <summary>
        /// Releases the reader before the command that produced it.
        /// </summary>
        public void Dispose() { reader?.Dispose(); command?.Dispose(); }

        public bool GetBoolean(int i) => reader.GetBoolean(orderMapper[i]);
        public byte GetByte(int i) => reader.GetByte(orderMapper[i]);
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => reader.GetBytes(orderMapper[i], fieldOffset, buffer, bufferoffset, length);
        public char GetChar(int i) => reader.GetChar(orderMapper[i]);
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => reader.GetChars(orderMapper[i], fieldoffset, buffer, bufferoffset, length);
        public Guid GetGuid(int i) => reader.GetGuid(orderMapper[i]);
        public short GetInt16(int i) => reader.GetInt16(orderMapper[i]);
        public int GetInt32(int i) => reader.GetInt32(orderMapper[i]);
        public long GetInt64(int i) => reader.GetInt64(orderMapper[i]);
        public float GetFloat(int i) => reader.GetFloat(orderMapper[i]);
        public double GetDouble(int i) => reader.GetDouble(orderMapper[i]);
        public string GetString(int i) => reader.GetString(orderMapper[i]);
        public decimal GetDecimal(int i) => reader.GetDecimal(orderMapper[i]);
        public DateTime GetDateTime(int i) => reader.GetDateTime(orderMapper[i]);
        public IDataReader GetData(int i) => reader.GetData(orderMapper[i]);
    }
}
