/*
 * Turns a data block into a list of rows, each a dictionary from column name to value. Avro blocks
 * are read as an Avro object container and take their names from the records' schema. Protobuf
 * blocks are a sequence of length-prefixed messages, one per row, whose field numbers index into
 * the columns passed in.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avro.File;
using Avro.Generic;
using Google.Protobuf;

namespace Server.Tests
{
    /// <summary>
    /// Decodes data blocks as the README describes them: rows by column name.
    /// </summary>
    public static class DataBlocks
    {
        public static List<Dictionary<string, object>> Decode(byte[] data, bool avro, params string[] columns)
        {
            return avro ? Avro(data) : Protobuf(data, columns);
        }

        private static List<Dictionary<string, object>> Avro(byte[] data)
        {
            using (var reader = DataFileReader<GenericRecord>.OpenReader(new MemoryStream(data)))
            {
                return reader.NextEntries.Select(record => record.Schema.Fields.ToDictionary(field => field.Name, field => record[field.Name])).ToList();
            }
        }

        private static List<Dictionary<string, object>> Protobuf(byte[] data, string[] columns)
        {
            var rows = new List<Dictionary<string, object>>();
            var input = new CodedInputStream(data);
            while (!input.IsAtEnd)
            {
                // ReadBytes reads one length prefix and then that many bytes, which form the row's
                // message.
                var message = new CodedInputStream(input.ReadBytes().ToByteArray());
                // Every column starts as null, so a field the message leaves out decodes as null.
                var row = columns.ToDictionary(column => column, column => (object) null);
                uint tag;
                while ((tag = message.ReadTag()) != 0)
                {
                    // Field numbers start at 1, so field 3 is columns[2].
                    var column = columns[WireFormat.GetTagFieldNumber(tag) - 1];
                    switch (WireFormat.GetTagWireType(tag))
                    {
                        // Varint fields are all read as Int64, so ints and millisecond times come
                        // out as long.
                        case WireFormat.WireType.Varint:
                            row[column] = message.ReadInt64();
                            break;
                        case WireFormat.WireType.Fixed64:
                            row[column] = message.ReadDouble();
                            break;
                        case WireFormat.WireType.Fixed32:
                            row[column] = message.ReadFloat();
                            break;
                        // Any other wire type is read as a length-delimited string, such as a
                        // decimal written as 12.50.
                        default:
                            row[column] = message.ReadString();
                            break;
                    }
                }
                rows.Add(row);
            }
            return rows;
        }
    }
}
