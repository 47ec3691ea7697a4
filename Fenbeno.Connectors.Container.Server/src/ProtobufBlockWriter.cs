/*
 * Writes rows to a stream as a series of protobuf messages, each preceded by its byte length. Each
 * Write encodes one row into its own buffer first, because the length has to be known before the
 * body goes out, and then appends it to the shared output. Flush and Dispose pass straight through
 * to that output.
 */
using System.Collections.Generic;
using System.IO;
using Fenbeno.Connectors.Base;
using Google.Protobuf;

namespace Fenbeno.Connectors.Container.Server
{
    /// <summary>
    /// One length-delimited protobuf message per row: field number i+1 holds column i (long as int64, float as
    /// float, double as double, string as string); a null value leaves its field out.
    /// </summary>
    public class ProtobufBlockWriter : DataBlockWriter
    {
        private readonly CodedOutputStream output;

        public ProtobufBlockWriter(List<ColumnSchema> columns, Stream stream) : base(columns)
        {
            // The true flag leaves the caller's stream open when this writer is disposed.
            output = new CodedOutputStream(stream, true);
        }

        public override void Write(object[] values)
        {
            var message = new MemoryStream();
            var row = new CodedOutputStream(message);
            // Values beyond the column list, and columns beyond the values, are skipped.
            for (var i = 0; i < Columns.Count && i < values.Length; i++)
            {
                var field = i + 1;
                // Convert comes from DataBlockWriter; a result other than these four types, null
                // included, writes nothing for the field. For example, a long 5 in column 0 writes
                // tag 8 (field 1, varint) followed by 5.
                switch (Convert(values[i], Columns[i].DbType))
                {
                    case long number:
                        row.WriteTag(field, WireFormat.WireType.Varint);
                        row.WriteInt64(number);
                        break;
                    case float number:
                        row.WriteTag(field, WireFormat.WireType.Fixed32);
                        row.WriteFloat(number);
                        break;
                    case double number:
                        row.WriteTag(field, WireFormat.WireType.Fixed64);
                        row.WriteDouble(number);
                        break;
                    case string text:
                        row.WriteTag(field, WireFormat.WireType.LengthDelimited);
                        row.WriteString(text);
                        break;
                }
            }
            row.Flush();
            // WriteBytes puts the length before the bytes, and this is what makes each row
            // length-delimited.
            output.WriteBytes(ByteString.CopyFrom(message.ToArray()));
        }

        public override void Flush()
        {
            output.Flush();
        }

        public override void Dispose()
        {
            output.Dispose();
        }
    }
}
