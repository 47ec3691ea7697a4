/*
 * Turns one field element of the fields XML into a read-only description. Each attribute is read
 * with a default, and the declared CLR type name is mapped to a SQL column type. The schema reader
 * keys these objects by Id, and tables look them up by that key.
 */
using System;
using System.Data;
using System.Xml.Linq;

namespace Fenbeno.Connectors.Google.AdWordsConnector
{
    internal class AdWordsField
    {
        public readonly string Id;
        public readonly string AdWordsId;
        public readonly string Name;
        public readonly string AltName;
        public readonly SqlDbType Type;
        public readonly string ResponseValue;
        public readonly string Class;
        public readonly int Size;
        public readonly bool IsCurrency;

        public AdWordsField(XElement field)
        {
            if (field == null)
            {
                throw new ArgumentNullException(nameof(field), "Field node is empty.");
            }

            field.TryGetAttribute("id", out AdWordsId, string.Empty);
            // Id falls back to the AdWords id, so without alt_id both are equal; alt_id lets two
            // entries share one AdWords column under different keys.
            field.TryGetAttribute("alt_id", out Id, AdWordsId);
            field.TryGetAttribute("name", out Name, null);
            field.TryGetAttribute("alt_name", out AltName, null);
            // A missing type attribute yields typeof(string), and a name that cannot be resolved
            // yields null; both end up as NVarChar.
            field.TryGetAttribute("type", out System.Type type, null);
            Type = TypeToSqlDbType(type);
            field.TryGetAttribute("response_value", out ResponseValue, null);
            field.TryGetAttribute("class", out Class, null);
            // maximum possible size is 2147483647
            field.TryGetAttribute("size", out Size, -1);
            field.TryGetAttribute("is_currency", out IsCurrency, false);
        }

        /// <summary>
        /// Only exact type matches are mapped, so double becomes Decimal, and any other type, or
        /// null, falls through to NVarChar.
        /// </summary>
        SqlDbType TypeToSqlDbType(System.Type type)
        {
            if (type == typeof(DateTime))
                return SqlDbType.DateTime;
            if (type == typeof(int))
                return SqlDbType.Int;
            if (type == typeof(long))
                return SqlDbType.BigInt;
            if (type == typeof(bool))
                return SqlDbType.Bit;
            if (type == typeof(double))
                return SqlDbType.Decimal;
            return SqlDbType.NVarChar;
        }
    }
}
