/*
 * Converts column types between SqlDbType, CLR types, ODBC type codes and DbType through extension
 * methods. Normalize folds the many SqlDbType members into a few canonical ones, and ToClrType
 * maps only from that canonical set, so Money and SmallMoney both give decimal. ObdcToSqlDbType
 * does not map ODBC codes to SqlDbType directly: it looks up a CLR type in a static read-only
 * table and passes it to ToSqlDbType. Because of that, its results can only be what ToSqlDbType
 * returns. IsSupported rejects the binary, image, UDT and variant kinds.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Fenbeno.Connectors.Base
{
    public static class DbTypeConvertions
    {
        /// <summary>
        /// The canonical set is Float, Decimal, Real, BigInt, SmallInt, TinyInt, Int, Time,
        /// Timestamp, Text and Variant. All date and time kinds except Time become Timestamp.
        /// Character kinds, Bit, UniqueIdentifier, Variant and Xml all become Text. Anything
        /// unlisted, such as the binary kinds, Image or Udt, becomes Variant. For example,
        /// DateTimeOffset gives Timestamp, and ToClrType then turns that into DateTime.
        /// </summary>
        public static SqlDbType Normalize(this SqlDbType type)
        {
            switch (type)
            {
                case SqlDbType.Float:
                    return SqlDbType.Float;
                case SqlDbType.Decimal:
                case SqlDbType.Money:
                case SqlDbType.SmallMoney:
                    return SqlDbType.Decimal;
                case SqlDbType.Real:
                    return SqlDbType.Real;
                case SqlDbType.BigInt:
                    return SqlDbType.BigInt;
                case SqlDbType.SmallInt:
                    return SqlDbType.SmallInt;
                case SqlDbType.TinyInt:
                    return SqlDbType.TinyInt;
                case SqlDbType.Int:
                    return SqlDbType.Int;
                case SqlDbType.Time:
                    return SqlDbType.Time;
                case SqlDbType.DateTime:
                case SqlDbType.SmallDateTime:
                case SqlDbType.Timestamp:
                case SqlDbType.Date:
                case SqlDbType.DateTime2:
                case SqlDbType.DateTimeOffset:
                    return SqlDbType.Timestamp;
                case SqlDbType.Bit:
                case SqlDbType.Char:
                case SqlDbType.NChar:
                case SqlDbType.NText:
                case SqlDbType.NVarChar:
                case SqlDbType.UniqueIdentifier:
                case SqlDbType.Text:
                case SqlDbType.VarChar:
                case SqlDbType.Variant:
                case SqlDbType.Xml:
                    return SqlDbType.Text;
                default:
                    return SqlDbType.Variant;
            }
        }

        /// <summary>
        /// Normalizing first means every input reaches one of the canonical cases. For example, Bit
        /// normalizes to Text and so yields string, not bool. Types that Normalize sends to Variant
        /// fall to the default and yield object.
        /// </summary>
        public static Type ToClrType(this SqlDbType type)
        {
            switch (Normalize(type))
            {
                case SqlDbType.SmallInt:
                    return typeof(short);
                case SqlDbType.TinyInt:
                    return typeof(byte);
                case SqlDbType.BigInt:
                    return typeof(long);
                case SqlDbType.Int:
                    return typeof(int);
                case SqlDbType.Decimal:
                    return typeof(decimal);
                case SqlDbType.Real:
                    return typeof(float);
                case SqlDbType.Float:
                    return typeof(double);
                case SqlDbType.Text:
                    return typeof(string);
                case SqlDbType.Time:
                    return typeof(TimeSpan);
                case SqlDbType.Timestamp:
                    return typeof(DateTime);
                default:
                    return typeof(object);
            }
        }

        /// <summary>
        /// Matching uses exact Type equality, so nullable types such as int? and types not listed
        /// here, like byte[] or Guid, return Variant. A round trip through ToClrType is not always
        /// the identity. For example, bool gives Bit, Bit normalizes to Text, and Text gives
        /// string. Likewise DateTimeOffset gives DateTimeOffset, which comes back as DateTime.
        /// </summary>
        public static SqlDbType ToSqlDbType(this Type clrType)
        {
            if (clrType == typeof(bool)) { return SqlDbType.Bit; }
            if (clrType == typeof(double)) { return SqlDbType.Float; }
            if (clrType == typeof(float)) { return SqlDbType.Real; }
            if (clrType == typeof(decimal)) { return SqlDbType.Decimal; }
            if (clrType == typeof(long)) { return SqlDbType.BigInt; }
            if (clrType == typeof(short)) { return SqlDbType.SmallInt; }
            if (clrType == typeof(byte)) { return SqlDbType.TinyInt; }
            if (clrType == typeof(int)) { return SqlDbType.Int; }
            if (clrType == typeof(string)) { return SqlDbType.Text; }
            if (clrType == typeof(DateTime)) { return SqlDbType.Timestamp; }
            if (clrType == typeof(DateTimeOffset)) { return SqlDbType.DateTimeOffset; }
            if (clrType == typeof(TimeSpan)) { return SqlDbType.Time; }

            return SqlDbType.Variant;
        }

        /// <summary>
        /// This table holds the ODBC codes that ObdcToSqlDbType accepts besides SS_UDT and
        /// SS_VARIANT. Any code missing from it makes that method throw. Entries whose CLR type
        /// ToSqlDbType does not know about end up as Variant: the byte[] entries and GUID.
        /// TYPE_TIME and SS_TIME_EX map to DateTime, so they become Timestamp rather than Time.
        /// </summary>
        static readonly Dictionary<OdbcSqlType, Type> typeMap =
            new Dictionary<OdbcSqlType, Type>
            {
                [OdbcSqlType.SS_TIMESTAMPOFFSET] = typeof(DateTime),
                [OdbcSqlType.SS_TIME_EX] = typeof(DateTime),
                [OdbcSqlType.SS_XML] = typeof(string),
                [OdbcSqlType.BIGINT] = typeof(long),
                [OdbcSqlType.BINARY] = typeof(byte[]),
                [OdbcSqlType.BIT] = typeof(bool),
                [OdbcSqlType.CHAR] = typeof(string),
                [OdbcSqlType.DECIMAL] = typeof(decimal),
                [OdbcSqlType.DOUBLE] = typeof(double),
                [OdbcSqlType.FLOAT] = typeof(double),
                [OdbcSqlType.GUID] = typeof(Guid),
                [OdbcSqlType.INTEGER] = typeof(int),
                [OdbcSqlType.LONGVARCHAR] = typeof(string),
                [OdbcSqlType.LONGVARBINARY] = typeof(byte[]),
                [OdbcSqlType.NUMERIC] = typeof(decimal),
                [OdbcSqlType.REAL] = typeof(float),
                [OdbcSqlType.SMALLINT] = typeof(short),
                [OdbcSqlType.TINYINT] = typeof(byte),
                [OdbcSqlType.TIMESTAMP] = typeof(DateTime),
                [OdbcSqlType.TYPE_TIMESTAMP] = typeof(DateTime),
                [OdbcSqlType.VARBINARY] = typeof(byte[]),
                [OdbcSqlType.VARCHAR] = typeof(string),
                [OdbcSqlType.WCHAR] = typeof(string),
                [OdbcSqlType.WLONGVARCHAR] = typeof(string),
                [OdbcSqlType.WVARCHAR] = typeof(string),
                [OdbcSqlType.TYPE_DATE] = typeof(DateTime),
                [OdbcSqlType.TYPE_TIME] = typeof(DateTime),
            };

        /// <summary>
        /// SS_UDT and SS_VARIANT are checked before the table lookup because they have no entry in
        /// it. Example: WVARCHAR maps to string, and string gives Text. BIT maps to bool, which
        /// gives Bit.
        /// </summary>
        public static SqlDbType ObdcToSqlDbType(this OdbcSqlType odbcSqlType)
        {
            if (odbcSqlType == OdbcSqlType.SS_UDT || odbcSqlType == OdbcSqlType.SS_VARIANT) { return SqlDbType.Variant; }
            if (typeMap.TryGetValue(odbcSqlType, out var clrType)) { return clrType.ToSqlDbType(); }
            // The interpolated text is passed as the exception's only argument.
            throw new ArgumentOutOfRangeException($"{odbcSqlType} is not supported.");
        }

        /// <summary>
        /// Unsigned integers map to the signed SqlDbType of the same width. All four string kinds
        /// give NVarChar. Any DbType not listed here also falls back to NVarChar, not Variant.
        /// </summary>
        public static SqlDbType DbTypeToSqlDbType(this DbType dbType)
        {
            switch (dbType)
            {
                case DbType.Binary:
                    return SqlDbType.VarBinary;
                case DbType.Byte:
                    return SqlDbType.TinyInt;
                case DbType.Boolean:
                    return SqlDbType.Bit;
                case DbType.Decimal:
                    return SqlDbType.Decimal;
                case DbType.Double:
                    return SqlDbType.Float;
                case DbType.Guid:
                    return SqlDbType.UniqueIdentifier;
                case DbType.Int16:
                case DbType.UInt16:
                    return SqlDbType.SmallInt;
                case DbType.Int32:
                case DbType.UInt32:
                    return SqlDbType.Int;
                case DbType.Int64:
                case DbType.UInt64:
                    return SqlDbType.BigInt;
                case DbType.Object:
                    return SqlDbType.Variant;
                case DbType.Single:
                    return SqlDbType.Real;
                case DbType.AnsiString:
                case DbType.String:
                case DbType.AnsiStringFixedLength:
                case DbType.StringFixedLength:
                    return SqlDbType.NVarChar;
                case DbType.Xml:
                    return SqlDbType.Xml;
                case DbType.Time:
                    return SqlDbType.Time;
                case DbType.Date:
                    return SqlDbType.Date;
                case DbType.DateTime:
                    return SqlDbType.DateTime;
                case DbType.DateTime2:
                    return SqlDbType.DateTime2;
                case DbType.DateTimeOffset:
                    return SqlDbType.DateTimeOffset;
                default:
                    return SqlDbType.NVarChar;
            }
        }

        /// <summary>
        /// The check is made on the type exactly as given, not on its normalized form.
        /// </summary>
        public static bool IsSupported(this SqlDbType type)
        {
            switch (type)
            {
                case SqlDbType.Image:
                case SqlDbType.Udt:
                case SqlDbType.VarBinary:
                case SqlDbType.Variant:
                case SqlDbType.Binary:
                    return false;
                default:
                    return true;
            }
        }
    }
}
