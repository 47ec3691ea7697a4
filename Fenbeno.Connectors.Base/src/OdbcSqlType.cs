/*
 * Maps ODBC SQL type names to their numeric codes as shorts, with the SS_ members being SQL Server
 * driver extensions; casting a short code not listed gives an unnamed value.
 */
#region


#endregion

namespace Fenbeno.Connectors.Base
{
	public enum OdbcSqlType : short
	{
		SS_TIMESTAMPOFFSET = -155,
		SS_TIME_EX = -154,
		SS_UTCDATETIME = -153,
		SS_XML = -152,
		SS_UDT = -151,
		SS_VARIANT = -150,
		GUID = -11,
		WLONGVARCHAR = -10,
		WVARCHAR = -9,
		WCHAR = -8,
		BIT = -7,
		TINYINT = -6,
		BIGINT = -5,
		LONGVARBINARY = -4,
		VARBINARY = -3,
		BINARY = -2,
		LONGVARCHAR = -1,
		CHAR = 1,
		NUMERIC = 2,
		DECIMAL = 3,
		INTEGER = 4,
		SMALLINT = 5,
		FLOAT = 6,
		REAL = 7,
		DOUBLE = 8,
		TIMESTAMP = 11,
		VARCHAR = 12,
		TYPE_DATE = 91,
		TYPE_TIME = 92,
		TYPE_TIMESTAMP = 93
	}
}
