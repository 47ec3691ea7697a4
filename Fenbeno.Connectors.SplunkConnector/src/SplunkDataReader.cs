/*
 * Exposes Splunk search results row by row as an IDataReader whose columns come from the query's
 * ColumnSchema list ordered by ColumnOrder. Read advances the SplunkSearchStreamReaderProxy and
 * starts a pool task that converts the current result into the shared currentRow buffer according
 * to each column's SqlDbType. Every value accessor goes through CurrentRow, which blocks until
 * that task ends. Read also waits for the previous task before moving the stream, so the task
 * never reads a result that has moved on. The DataTable holds only the schema and is never filled
 * with rows.
 */
using log4net;
using Fenbeno.Connectors.Base;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Fenbeno.Connectors.SplunkConnector
{
    internal class SplunkDataReader : IDataReader
    {
        /// <summary>
        /// Only column definitions are used here: names, CLR types and ordinals for GetName,
        /// GetFieldType, GetOrdinal and GetSchemaTable.
        /// </summary>
        private readonly DataTable dataTable;
        /// <summary>
        /// One SqlDbType per column, aligned by index with dataTable's columns; RowProcessing
        /// chooses each conversion from it.
        /// </summary>
        private readonly SqlDbType[] columnsSqlDbType;
        /// <summary>
        /// A single buffer reused for every row; RowProcessing overwrites it in place.
        /// </summary>
        private readonly object[] currentRow;
        private readonly SplunkSearchStreamReaderProxy resultStreamReader;

        private Task currentRowProcessingTask;
        /// <summary>
        /// Set to true by the row task only after RowProcessing succeeds; if RowProcessing throws,
        /// it stays false.
        /// </summary>
        private bool isCurrentRowProcessed;
        private bool isMore;

        public int Depth => 1;

        public int RecordsAffected => -1;

        public int FieldCount => dataTable.Columns.Count;

        public bool IsClosed { get; private set; }

        public object this[int i] => GetValue(i);

        public object this[string name] => GetValue(GetOrdinal(name));

        private object[] CurrentRow
        {
            get
            {
                if (!isCurrentRowProcessed)
                {
                    // Wait rethrows a faulted row task's exception wrapped in an
                    // AggregateException, so a conversion error surfaces at the first value access
                    // for that row.
                    currentRowProcessingTask.Wait();
                }
                return currentRow;
            }
        }

        public SplunkDataReader(Query query, SplunkSearchStreamReaderProxy streamReader)
        {
            SplunkDataConnectorLogger.log.Info(SplunkDataConnectorLogger.Format(nameof(SplunkDataReader), $"Creating data reader for report '{query.Table}'."));

            isMore = true;
            IsClosed = false;
            isCurrentRowProcessed = false;
            resultStreamReader = streamReader;

            // Creating data table schema
            dataTable = new DataTable(query.Table);
            // Both arrays are sized from query.Columns.Count, the same number of columns added to
            // dataTable below, so the indexes agree.
            columnsSqlDbType = new SqlDbType[query.Columns.Count];
            currentRow = new object[query.Columns.Count];

            int i = 0;
            // Ordering by ColumnOrder makes ordinal i the i-th column in that order, not the i-th
            // entry of the list.
            foreach (ColumnSchema columnSchema in from s in query.Columns
                                                  orderby s.ColumnOrder
                                                  select s)
            {
                dataTable.Columns.Add(columnSchema.ColumnName, DbTypeConvertions.ToClrType(columnSchema.DbType));
                columnsSqlDbType[i++] = columnSchema.DbType;
            }
        }

        #region Data Reader Implementation

        public string GetName(int i) => dataTable.Columns[i].ColumnName;

        public string GetDataTypeName(int i) => dataTable.Columns[i].DataType.Name;

        public Type GetFieldType(int i) => dataTable.Columns[i].DataType;

        /// <summary>
        /// The column indexer returns null for an unknown name, so Ordinal then throws
        /// NullReferenceException.
        /// </summary>
        public int GetOrdinal(string name) => dataTable.Columns[name].Ordinal;

        public bool IsDBNull(int i) => CurrentRow[i] == null || CurrentRow[i] is DBNull;

        public DataTable GetSchemaTable()
        {
            using (DataTableReader dataTableReader = dataTable.CreateDataReader())
            {
                return dataTableReader.GetSchemaTable();
            }
        }
        
        /// <summary>
        /// Stays true until Read finds the stream exhausted; there is no second result set to move
        /// to.
        /// </summary>
        public bool NextResult() => isMore;
        
        public bool Read()
        {
            // The previous row's task reads the stream and writes the row buffer: it ends before
            // the stream moves on, even when the caller skipped that row.
            if (currentRowProcessingTask != null)
            {
                // WaitAny does not rethrow a faulted task's exception, so Read moves on even if
                // the previous row failed to convert.
                Task.WaitAny(currentRowProcessingTask);
            }

            if (!resultStreamReader.Read())
            {
                SplunkDataConnectorLogger.log.Info(SplunkDataConnectorLogger.Format(nameof(SplunkDataReader), "Reading complete. No more data available."));
                isMore = false;
                return false;
            }

            isCurrentRowProcessed = false;
            // The flag is reset before the task starts, so CurrentRow waits on this task instead
            // of returning the previous row's values.
            currentRowProcessingTask = Task.Run(() => { RowProcessing(); isCurrentRowProcessed = true; });

            return true;
        }
        
        public void Close()
        {
            resultStreamReader?.Close();
            IsClosed = true;
        }
        
        public void Dispose()
        {
            if (!IsClosed)
            {
                Close();
            }
        }

        #endregion Data Reader Implementation

        #region Data Record Implementation

        public object GetValue(int i) => CurrentRow[i];

        /// <summary>
        /// Copies the shorter of the two lengths: a 3-slot array with 5 columns receives the first
        /// 3 values and returns 3.
        /// </summary>
        public int GetValues(object[] values)
        {
            int length = Math.Min(values.Length, dataTable.Columns.Count);
            Array.Copy(CurrentRow, values, length);
            return length;
        }

        /// <summary>
        /// Hands out the buffer itself, not a copy, so callers must copy it before the next Read.
        /// </summary>
        public object[] GetValues() => CurrentRow;

        public bool GetBoolean(int i) => Convert.ToBoolean(CurrentRow[i]);

        public byte GetByte(int i) => Convert.ToByte(CurrentRow[i]);

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
        {
            if (buffer == null || buffer.Length == 0)
            {
                return 0;
            }

            byte[] data = (byte[])CurrentRow[i];
            // Example: a 10-byte value read from offset 4 with length 8 copies min(8, 6) = 6
            // bytes.
            length = Math.Min(length, data.Length - (int)fieldOffset);
            Array.Copy(data, fieldOffset, buffer, bufferoffset, length);

            return length;
        }

        /// <summary>
        /// A non-string or empty value gives the default char.
        /// </summary>
        public char GetChar(int i) => (CurrentRow[i] as string)?.FirstOrDefault() ?? default(char);

        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => 
            throw new Exception("Unsupported type.");

        /// <summary>
        /// Non-string and unparsable values give Guid.Empty instead of throwing.
        /// </summary>
        public Guid GetGuid(int i)
        {
            if (!(CurrentRow[i] is string guidAsString))
            {
                return Guid.Empty;
            }

            return Guid.TryParse(guidAsString, out Guid guid) ? guid : Guid.Empty;
        }

        public short GetInt16(int i) => Convert.ToInt16(CurrentRow[i]);

        /// <summary>
        /// Unboxing succeeds only for the exact stored type: Int columns hold int, BigInt long,
        /// Decimal decimal, DateTime and Timestamp DateTime, and every other type string.
        /// </summary>
        public int GetInt32(int i) => (int)CurrentRow[i];

        public long GetInt64(int i) => (long)CurrentRow[i];

        public float GetFloat(int i) => Convert.ToSingle(CurrentRow[i]);

        public double GetDouble(int i) => Convert.ToDouble(CurrentRow[i]);

        public string GetString(int i) => (string)CurrentRow[i];

        public decimal GetDecimal(int i) => (decimal)CurrentRow[i];

        public DateTime GetDateTime(int i) => (DateTime)CurrentRow[i];

        public IDataReader GetData(int i) => throw new Exception("Unsupported type.");

        #endregion Data Record Implementation

        private void RowProcessing()
        {
            // Parsing row and sending data according to schema:
            // - scalar types remain the same
            // - non-scalar types are joined into a comma-separated string
            // - DateTimes are parsed from strings

            int i = 0;
            object fieldValue = null;

            try
            {
                for (i = 0; i < FieldCount; i++)
                {
                    // Fields are looked up by column name, so their order in the Splunk result
                    // does not matter.
                    fieldValue = resultStreamReader.GetValue(dataTable.Columns[i].ColumnName);

                    if (fieldValue is IEnumerable<object> fieldValueAsList)
                    {
                        // Multi-value fields are joined after nulls are dropped: a list of "a",
                        // null, "b" becomes "a, b".
                        fieldValue = string.Join(", ", fieldValueAsList.Where(obj => obj != null).Select(obj => obj.ToString()));
                    }

                    if (fieldValue == null)
                    {
                        // A null value stays null whatever the column's type.
                        currentRow[i] = null;
                        continue;
                    }

                    switch (columnsSqlDbType[i])
                    {
                        case SqlDbType.Decimal:
                            currentRow[i] = Convert.ToDecimal(fieldValue);
                            break;
                        case SqlDbType.BigInt:
                            currentRow[i] = Convert.ToInt64(fieldValue);
                            break;
                        case SqlDbType.Int:
                            currentRow[i] = Convert.ToInt32(fieldValue);
                            break;
                        case SqlDbType.DateTime:
                        case SqlDbType.Timestamp:
                            // A parsable string becomes its DateTime, an unparsable string becomes
                            // DateTime.MinValue, and any other value goes through
                            // Convert.ToDateTime.
                            currentRow[i] = fieldValue is string fieldValueAsString && DateTime.TryParse(fieldValueAsString, out DateTime fieldValueAsDateTime)
                                ? fieldValueAsDateTime 
                                : fieldValue is string
                                    ? DateTime.MinValue
                                    : Convert.ToDateTime(fieldValue);
                            break;
                        default:
                            // Every other SqlDbType, including numeric types not listed above, is
                            // stored as the value's string form.
                            currentRow[i] = fieldValue.ToString();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                SplunkDataConnectorLogger.log.Error(SplunkDataConnectorLogger.Format(
                    nameof(RowProcessing),
                    $"Error while processing row. Field number: {i}. Field data: '{fieldValue}'. Expected type: '{columnsSqlDbType[i]}'."),
                    ex);
                // Rethrowing faults the row task; the error then reaches the caller through
                // CurrentRow's Wait.
                throw;
            }
        }
    }
}
