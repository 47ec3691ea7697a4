using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Avro;
using Avro.File;
using Avro.Generic;
using Avro.IO;
using Fenbeno.Connectors.Base;
using Newtonsoft.Json;

namespace Fenbeno.Connectors.Container.Server.AvroSerialization
{
    /// <summary>
    /// An Avro object container (header with the schema, then blocks of records): one record per row, a field per
    /// column typed as the union of null and the column's written type. The records are encoded here rather than by
    /// Avro's GenericDatumWriter, which crashes Mono in a second AppDomain.
    /// </summary>
    public class AvroBlockWriter : DataBlockWriter, DatumWriter<object[]>
    {
        private readonly IFileWriter<object[]> writer;

        public AvroBlockWriter(string name, List<ColumnSchema> columns, Stream output) : base(columns)
        {
            var avroSchema = new AvroSchema
            {
                Name = AvroName(string.IsNullOrEmpty(name) ? "Row" : name),
                Fields = columns.Select(column => new AvroField
                {
                    Name = AvroName(column.ColumnName),
                    Type = new[] {"null", TypeName(column.DbType)}
                }).ToList()
            };
            Schema = Schema.Parse(JsonConvert.SerializeObject(avroSchema));
            writer = DataFileWriter<object[]>.OpenWriter(this, output);
        }

        public Schema Schema { get; }

        /// <summary>
        /// Avro names take letters, digits and '_' and do not start with a digit: other characters become '_'.
        /// </summary>
        public static string AvroName(string name)
        {
            var avroName = Regex.Replace(name ?? string.Empty, "[^A-Za-z0-9_]", "_");
            return avroName.Length == 0 || char.IsDigit(avroName[0]) ? "_" + avroName : avroName;
        }

        public override void Write(object[] values)
        {
            writer.Append(values);
        }

        /// <summary>
        /// Each field as its union branch: 0 for null, 1 for the value.
        /// </summary>
        public void Write(object[] values, Encoder encoder)
        {
            for (var i = 0; i < Columns.Count; i++)
            {
                var value = i < values.Length ? Convert(values[i], Columns[i].DbType) : null;
                encoder.WriteUnionIndex(value == null ? 0 : 1);
                switch (value)
                {
                    case long number:
                        encoder.WriteLong(number);
                        break;
                    case float number:
                        encoder.WriteFloat(number);
                        break;
                    case double number:
                        encoder.WriteDouble(number);
                        break;
                    case string text:
                        encoder.WriteString(text);
                        break;
                }
            }
        }

        public override void Flush()
        {
            writer.Flush();
        }

        public override void Dispose()
        {
            writer.Dispose();
        }
    }
}
