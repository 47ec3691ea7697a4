/*
 * Writes one row of six column types with DataBlockWriter in both serializations and decodes it
 * through DataBlocks, checking the name and value each column is written as. A second test checks
 * that an AvroSchema's field order serializes to JSON that the Avro library reads as a sort order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Avro;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Container.Server;
using Fenbeno.Connectors.Container.Server.AvroSerialization;
using Newtonsoft.Json;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The written type of each kind of column, the same in both serializations (README, data blocks).
    /// </summary>
    public class DataBlockWriterTests
    {
        [Theory]
        [InlineData(ServerBinarySerialization.Protobuf)]
        [InlineData(ServerBinarySerialization.Avro)]
        public void Write_ValuesTakeTheirColumnsWrittenType(ServerBinarySerialization serialization)
        {
            var types = new[] {SqlDbType.Decimal, SqlDbType.Real, SqlDbType.Bit, SqlDbType.Time, SqlDbType.DateTimeOffset, SqlDbType.Int};
            var columns = new List<ColumnSchema>();
            for (var i = 0; i < types.Length; i++)
            {
                // Names such as 0c-Decimal start with a digit and contain a hyphen; they come back
                // as _0c_Decimal.
                columns.Add(new ColumnSchema {ColumnName = $"{i}c-{types[i]}", ColumnOrder = i, DbType = types[i]});
            }
            var output = new MemoryStream();
            // The output is read only after the writer is disposed at the end of the using block.
            using (var writer = DataBlockWriter.Create(serialization, "my table", columns, output))
            {
                // The time of 90 s and 02:00 at +01:00 (01:00 UTC) are both written as
                // milliseconds: 90000 and 3600000.
                writer.Write(new object[] {12.50m, 1.5f, true, TimeSpan.FromSeconds(90), new DateTimeOffset(1970, 1, 1, 2, 0, 0, TimeSpan.FromHours(1)), DBNull.Value});
            }

            var avro = serialization == ServerBinarySerialization.Avro;
            var names = new[] {"_0c_Decimal", "_1c_Real", "_2c_Bit", "_3c_Time", "_4c_DateTimeOffset", "_5c_Int"};
            var row = Assert.Single(DataBlocks.Decode(output.ToArray(), avro, names));
            Assert.Equal(names, row.Keys);
            // The decimal keeps its scale as the text 12.50, and the bit comes back as the text
            // True.
            Assert.Equal("12.50", row["_0c_Decimal"]);
            Assert.Equal(1.5f, row["_1c_Real"]);
            Assert.Equal("True", row["_2c_Bit"]);
            Assert.Equal(90000L, row["_3c_Time"]);
            Assert.Equal(3600000L, row["_4c_DateTimeOffset"]);
            Assert.Null(row["_5c_Int"]);
        }

        [Fact]
        public void AvroSchema_FieldOrder_ParsesAsAvrosSortOrder()
        {
            var field = new AvroField {Name = "Id", Type = new[] {"null", "long"}, Order = Order.Descending};
            var schema = (RecordSchema) Schema.Parse(JsonConvert.SerializeObject(new AvroSchema {Name = "Items", Fields = new List<AvroField> {field}}));
            Assert.Equal(Field.SortOrder.descending, schema.Fields[0].Ordering);
        }
    }
}
