/*
 * Parses the fields XML into a dictionary keyed by field Id. It then parses the tables XML into
 * table definitions that resolve their fields against that dictionary, so fields must load first.
 * Any failure is logged and rethrown as a plain exception that carries only the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Fenbeno.Connectors.Google.AdWordsConnector
{
    internal static class AdWordsXmlSchemaReader
    {
        public static IDictionary<string, AdWordsTable> Load(Stream tablesXmlStream, Stream fieldsXmlStream)
        {
            AdWordsDataConnectorLogger.LogDebug(typeof(AdWordsXmlSchemaReader), nameof(Load));

            try
            {
                var xFields = XElement.Load(fieldsXmlStream);
                // ToDictionary throws on a repeated Id, so two field entries can share an AdWords
                // id only through distinct alt_id values.
                var fields = (from xfield in xFields.Elements("field")
                              select new AdWordsField(xfield))
                              .ToDictionary(field => field.Id);

                if (fields.Count == 0)
                {
                    throw new ArgumentException("Fields xml is wrong or empty.", nameof(fields));
                }

                var xTables = XElement.Load(tablesXmlStream);
                // Table names must be unique for the same reason.
                var tables = (from xtable in xTables.Elements("table")
                              select new AdWordsTable(xtable, fields))
                              .ToDictionary(table => table.Name);

                if (tables.Count == 0)
                {
                    throw new ArgumentException("AdWords schema not initialized.", "schema");
                }

                return tables;
            }
            catch (Exception ex)
            {
                AdWordsDataConnectorLogger.LogError(typeof(AdWordsXmlSchemaReader), ex);
                throw new Exception(ex.Message);
            }
        }
    }
}
