using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Container.Server.AvroSerialization;

namespace Fenbeno.Connectors.Container.Server
{
    /// <summary>
    /// Writes rows of the given columns to a stream in one of the binary serializations (format in the README).
    /// Each column's type is normalized (DbTypeConvertions): integers are written as long, Real as float, Float as
    /// double, Timestamp as long milliseconds since 1970-01-01 UTC, Time as long milliseconds, anything else
    /// (text, decimal, bit, variant) as invariant text; a null value stays null.
    /// </summary>
    public abstract class DataBlockWriter : IDisposable
    {
        private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        protected DataBlockWriter(List<ColumnSchema> columns)
        {
            Columns = columns;
        }

        protected List<ColumnSchema> Columns { get; }

        public static DataBlockWriter Create(ServerBinarySerialization serialization, string name, List<ColumnSchema> columns, Stream output)
        {
            return serialization == ServerBinarySerialization.Avro
                ? (DataBlockWriter) new AvroBlockWriter(name, columns, output)
                : new ProtobufBlockWriter(columns, output);
        }

        public abstract void Write(object[] values);

        /// <summary>
        /// Hands what is written so far to the stream.
        /// </summary>
        public abstract void Flush();

        /// <summary>
        /// Ends the block: its last bytes reach the stream.
        /// </summary>
        public abstract void Dispose();

        /// <summary>
        /// The value as the column's type is written: long, float, double or string; null for null.
        /// </summary>
        protected static object Convert(object value, SqlDbType type)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }

            var clrType = type.ToClrType();
            if (clrType == typeof(long) || clrType == typeof(int) || clrType == typeof(short) || clrType == typeof(byte))
            {
                return System.Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            if (clrType == typeof(float))
            {
                return System.Convert.ToSingle(value, CultureInfo.InvariantCulture);
            }
            if (clrType == typeof(double))
            {
                return System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            if (clrType == typeof(DateTime))
            {
                var time = value is DateTimeOffset offset ? offset.UtcDateTime : System.Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                return (time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time).Ticks / TimeSpan.TicksPerMillisecond - epoch.Ticks / TimeSpan.TicksPerMillisecond;
            }
            if (clrType == typeof(TimeSpan))
            {
                var span = value is TimeSpan timeSpan ? timeSpan : TimeSpan.Parse(value.ToString(), CultureInfo.InvariantCulture);
                return span.Ticks / TimeSpan.TicksPerMillisecond;
            }
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The written type of a column: "long", "float", "double" or "string".
        /// </summary>
        protected static string TypeName(SqlDbType type)
        {
            var clrType = type.ToClrType();
            if (clrType == typeof(float))
            {
                return "float";
            }
            if (clrType == typeof(double))
            {
                return "double";
            }
            if (clrType == typeof(string) || clrType == typeof(decimal) || clrType == typeof(object))
            {
                return "string";
            }
            return "long";
        }
    }
}
