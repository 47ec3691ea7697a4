/*
 * Models an Avro record schema for JSON with Newtonsoft.Json. AvroSchema holds the record header
 * and its AvroField list, and each property maps to Avro's lowercase JSON key.
 */
using System.Collections.Generic;
using System.ComponentModel;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;


namespace Fenbeno.Connectors.Container.Server.AvroSerialization
{
    [JsonObject]
    public class AvroSchema
    {
        [ JsonProperty( "type" ) ]
        public string Type { get; set; } = "record";

        [ JsonProperty( "namespace" ) ]
        [ DefaultValue( "com.fenbeno.avro" ) ]
        public string Namespace { get; set; } = "com.fenbeno.avro";

        [ JsonProperty( "name" ) ]
        public string Name { get; set; }

        [ JsonProperty( "fields" ) ]
        public List<AvroField> Fields { get; set; }
    }

    [JsonObject]
    public class AvroField
    {
        /// <summary>
        /// Required.Always makes Json.NET throw when name or type is missing or null, both when
        /// reading and when writing.
        /// </summary>
        [ JsonProperty( "name", Required = Required.Always ) ]
        public string Name { get; set; }

        //Array of 2 elements if we have typeClass else just one string
        [ JsonProperty( "type", Required = Required.Always ) ]
        public string[] Type { get; set; }

        /// <summary>
        /// IgnoreAndPopulate leaves order out of the output while it is null. The converter writes
        /// the enum member name in camel case.
        /// </summary>
        [ JsonProperty( "order", Required = Required.Default, DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate ) ]
        [ JsonConverter( typeof( StringEnumConverter ), typeof( CamelCaseNamingStrategy ) ) ]
        public Order? Order { get; set; }

        [ JsonProperty( "aliases", Required = Required.Default, DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate ) ]
        public List<string> Aliases { get; set; }
    }

}
