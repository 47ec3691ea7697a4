/*
 * Checks the static conversion helpers and the Settings class in Fenbeno.Connectors.Base. SQL
 * types are normalized into a smaller set and mapped to CLR types and back, and DbType and ODBC
 * types are mapped to SqlDbType. Settings exposes built-in defaults overlaid by configuration
 * groups, and SetValue parses text into each setting's type. Settings is static and shared by
 * every test in the process, so the test that changes it puts the values back in a finally block.
 */
using System;
using System.Data;
using Fenbeno.Connectors.Base;
using Xunit;

namespace Base.Tests
{
    public class ConvertionsAndSettingsTests
    {
        [Fact]
        public void NormalizedTypesMapToClrTypesAndBack()
        {
            // Normalize folds several types into one: Money to Decimal, DateTimeOffset to
            // Timestamp, UniqueIdentifier to Text and Image to Variant.
            Assert.Equal(SqlDbType.Decimal, SqlDbType.Money.Normalize());
            Assert.Equal(SqlDbType.Timestamp, SqlDbType.DateTimeOffset.Normalize());
            Assert.Equal(SqlDbType.Text, SqlDbType.UniqueIdentifier.Normalize());
            Assert.Equal(SqlDbType.Variant, SqlDbType.Image.Normalize());

            // ToClrType maps Bit to string and Binary to object, not to bool or byte[].
            Assert.Equal(typeof(DateTime), SqlDbType.SmallDateTime.ToClrType());
            Assert.Equal(typeof(string), SqlDbType.Bit.ToClrType());
            Assert.Equal(typeof(object), SqlDbType.Binary.ToClrType());
            // Going from DateTime back to SqlDbType and normalizing ends at Timestamp. A nullable
            // int is not unwrapped and comes back as Variant.
            Assert.Equal(SqlDbType.Timestamp, typeof(DateTime).ToSqlDbType().Normalize());
            Assert.Equal(SqlDbType.Variant, typeof(int?).ToSqlDbType());

            // UInt16 maps to SmallInt, and Currency maps to NVarChar rather than Money.
            Assert.Equal(SqlDbType.SmallInt, DbType.UInt16.DbTypeToSqlDbType());
            Assert.Equal(SqlDbType.NVarChar, DbType.Currency.DbTypeToSqlDbType());
            // Image is unsupported even though it normalizes to Variant, while Money is supported.
            Assert.False(SqlDbType.Image.IsSupported());
            Assert.True(SqlDbType.Money.IsSupported());
        }

        [Fact]
        public void OdbcTypesGoThroughTheirClrType()
        {
            // Per the test name, each ODBC type goes through its CLR type, so UDT and GUID end as
            // Variant and TIME and TIMESTAMPOFFSET end as Timestamp.
            Assert.Equal(SqlDbType.Variant, OdbcSqlType.SS_UDT.ObdcToSqlDbType());
            Assert.Equal(SqlDbType.Timestamp, OdbcSqlType.TYPE_TIME.ObdcToSqlDbType());
            Assert.Equal(SqlDbType.Timestamp, OdbcSqlType.SS_TIMESTAMPOFFSET.ObdcToSqlDbType());
            Assert.Equal(SqlDbType.Variant, OdbcSqlType.GUID.ObdcToSqlDbType());
            Assert.Equal(SqlDbType.BigInt, OdbcSqlType.BIGINT.ObdcToSqlDbType());
            Assert.Equal(SqlDbType.Float, OdbcSqlType.FLOAT.ObdcToSqlDbType()); // ODBC FLOAT is double precision
            // An ODBC type without a mapping throws ArgumentOutOfRangeException, and the message
            // names the member.
            var ex = Assert.Throws<ArgumentOutOfRangeException>(() => OdbcSqlType.SS_UTCDATETIME.ObdcToSqlDbType());
            Assert.Contains("SS_UTCDATETIME is not supported.", ex.Message);
        }

        [Fact]
        public void ConfigurationGroupsOverlayTheDefaults()
        {
            // defaults
            Assert.Equal(1000, Settings.MaxPreviewDataSize);
            // SessionTimeout is a double and defaults to 30.
            Assert.Equal(30d, Settings.SessionTimeout);
            Assert.Equal(ServerProtocol.Binary, Settings.Protocol);
            Assert.Equal(ServerTransport.Pipes, Settings.ManagementTransport);
            // configuration groups, converted by the typed getters
            Assert.Equal("Plugins", Settings.ConnectorsFolder);
            // These values are read from configuration text and converted by the typed getters,
            // for example "9095" to the int 9095.
            Assert.Equal(9095, Settings.Port);
            Assert.Equal(ServerTransport.Pipes, Settings.Transport);
            // The two URIs use different ports, 7088 and 7077.
            Assert.Equal(new Uri("http://localhost:7088"), Settings.ServerUri);
            Assert.Equal(new Uri("http://localhost:7077"), Settings.ServerHttpsUri);
            Assert.True(Settings.HttpsEnabled);
        }

        [Fact]
        public void SetValueKeepsTheTypeOfTheSetting()
        {
            // Settings is static, so every change made here would leak into other tests without
            // the finally block.
            try
            {
                // The text is parsed to the setting's own type, so "8" is stored as the int 8.
                Settings.SetValue("MaxBufferSize", "8");
                Assert.Equal(8, Settings.MaxBufferSize);
                // Text that does not parse throws FormatException and leaves the earlier value of
                // 8 in place.
                Assert.Throws<FormatException>(() => Settings.SetValue("MaxBufferSize", "many"));
                Assert.Equal(8, Settings.MaxBufferSize);

                // Enum names are matched without regard to case, so "chunked" becomes Chunked.
                Settings.SetValue("DataBlockManagement", "chunked");
                Assert.Equal(ServerDataBlockManagement.Chunked, Settings.DataBlockManagement);
                // A name that is not an enum member throws ArgumentException, and the value stays
                // Chunked.
                Assert.Throws<ArgumentException>(() => Settings.SetValue("DataBlockManagement", "logged"));
                Assert.Equal(ServerDataBlockManagement.Chunked, Settings.DataBlockManagement);

                // a configured value is text, so any text is taken and fails only when read
                Settings.SetValue("Port", "ninety");
                // The bad port only fails when the typed getter converts it.
                Assert.Throws<FormatException>(() => Settings.Port);
            }
            finally
            {
                // Puts the three settings back. "9095" is the port the configuration test expects.
                Settings.SetValue("MaxBufferSize", "4");
                Settings.SetValue("DataBlockManagement", "Plain");
                Settings.SetValue("Port", "9095");
            }
        }
    }
}
