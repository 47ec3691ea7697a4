/*
 * Streams one AdWords report as typed rows. The constructor finds the named table in the schema
 * and pairs its fields with the caller's columns. CreateReader then requests the report as gzipped
 * CSV, with those fields, the table's predicates and the date range, and opens a CSV reader over
 * the decompressed response. Each Read advances one record and converts it into an object array
 * that GetValues exposes, and Close disposes the stream chain. Calls must follow that order,
 * because Read has no reader until CreateReader has run.
 */
using CsvHelper;
using Google.Api.Ads.AdWords.Lib;
using Google.Api.Ads.AdWords.Util.Reports;
using Google.Api.Ads.AdWords.v201605;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ReportResponse = Google.Api.Ads.Common.Util.Reports.ReportResponse;

namespace Fenbeno.Connectors.Google.AdWordsConnector
{
    internal class AdWordsReportService
    {
        /// <summary>
        /// Schema entry for the requested report; it supplies the fields, the report type and the
        /// predicates.
        /// </summary>
        private readonly AdWordsTable table;
        /// <summary>
        /// Matched fields in table order; index i here is column i of every CSV record and of the
        /// values array.
        /// </summary>
        private readonly List<AdWordsSelectedField> selectedFields;
        private readonly int fieldsCount;
        private readonly string tableName;
        private readonly AdWordsUser user;
        private readonly DateRange dateRange;

        // data structures for reading actual values
        private StreamReader decompressStreamReader;
        private GZipStream decompressStream;
        private CsvReader reader;
        private Stream responseStream;
        /// <summary>
        /// Converted values of the current record; each successful Read replaces it with a new
        /// array.
        /// </summary>
        private object[] values;

        public AdWordsReportService(AdWordsUser user, string tableName
                                   , List<Base.ColumnSchema> columns, DateRange dateRange)
        {
            AdWordsDataConnectorLogger.LogDebug(this, "Constructor", $"Table: {tableName}; DateRange: {dateRange}.");

            this.user = user;
            this.dateRange = dateRange;
            this.tableName = tableName;

            // An unknown table name fails here, before any API call.
            if (!AdWordsSchema.Schema.TryGetValue(tableName, out table))
            {
                throw new ArgumentException($"Report with name '{tableName}' doesn't exist.", nameof(table));
            }

            #region Selected fields

            // our columns that were selected by user
            var fields = from field in table.Fields
                         select new
                         {
                             // Columns are matched to schema fields by exact name. The result
                             // keeps the table's field order rather than the caller's column
                             // order, and fields with no matching column are dropped.
                             field,
                             column = columns.Find(c => c.ColumnName == field.Name)
                         };
            // selected fields that actually exists on adwords
            var selected = from c in fields
                           where c.column != null
                           select new AdWordsSelectedField(c.field.Name
                                                          , c.field.AdWordsId
                                                          , c.column.DbType
                                                          , c.field.IsCurrency);

            // Each match takes its SQL type from the caller's column rather than from the schema
            // field, so RetrieveData converts by the column's DbType.
            selectedFields = selected.ToList();
            fieldsCount = selectedFields.Count;

            // Fewer matches than columns means some requested names have no schema field. For
            // example, columns Clicks and Foo against a table that defines only Clicks give one
            // match of two, and Foo is reported.
            if (fieldsCount < columns.Count)
            {
                var notExists = from column in columns
                                where !(from f in selectedFields
                                        select f.Name).Contains(column.ColumnName)
                                select column.ColumnName;

                throw new Exception($"Error building '{table.Name}'. Table schema is out of date - " +
                                    $"some fields are not described in tables.xml ({string.Join(", ", notExists)}).");
            }

            #endregion
        }

        /// <summary>
        /// Must run once before Read. The response stream is wrapped in decompression, then a text
        /// reader and a CSV reader, and Close disposes them in reverse order.
        /// </summary>
        public void CreateReader()
        {
            AdWordsDataConnectorLogger.LogDebug(this, nameof(CreateReader), $"Table: {tableName}; " +
                                                                            $"User: {user.Config.OAuth2ClientId}.");

            ReportResponse response = CreateReportUtilitiesInstance().GetResponse();
            responseStream = response.Stream;

            if (responseStream == null)
                throw new ArgumentNullException(nameof(responseStream), "Response stream is empty. Couldn't get report.");

            // Decompression matches the GZIPPED_CSV download format set in the report definition.
            decompressStream = new GZipStream(responseStream, CompressionMode.Decompress);
            decompressStreamReader = new StreamReader(decompressStream);

            reader = new CsvReader(decompressStreamReader);
            // Every line is treated as a data record, and fields are read by position, which
            // relies on the order of selectedFields.
            reader.Configuration.HasHeaderRecord = false;
        }

        /// <summary>
        /// Returns false at the end of the data and leaves the previous values in place. A
        /// conversion error in RetrieveData is logged and then propagates from here.
        /// </summary>
        public bool Read()
        {
            bool read = reader.Read();
            if (read)
                RetrieveData();
            return read;
        }

        /// <summary>
        /// Returns the array from the last successful Read. Each row gets a new array, so a caller
        /// may keep a reference after the next Read.
        /// </summary>
        public object[] GetValues() => values;

        /// <summary>
        /// Disposes in reverse order of creation. Null members are skipped, so Close can be called
        /// before CreateReader or after it failed partway.
        /// </summary>
        public void Close()
        {
            reader?.SafeDispose();
            decompressStreamReader?.SafeDispose();
            decompressStream?.SafeDispose();
            responseStream?.SafeDispose();
        }

        private ReportUtilities CreateReportUtilitiesInstance()
        {
            AdWordsDataConnectorLogger.LogDebug(this, nameof(CreateReportUtilitiesInstance), $"Table: {tableName}; " +
                                                                                              $"User: {user.Config.OAuth2ClientId}.");

            // The service lists the fields the report type currently offers, which are used to
            // check that every selected AdWords id can still be requested.
            var adwordsService = (ReportDefinitionService)user.GetService(AdWordsService.v201605.ReportDefinitionService);
            string[] availFieldNames = adwordsService.getReportFields(table.ReportType).Select(f => f.fieldName).ToArray();

            var fieldsToGet = from f in selectedFields select f.AdWordsId;
            // Where keeps the order of fieldsToGet, and a field that two columns share (alt_id)
            // once for each, so column order still matches selectedFields.
            var selectFields = fieldsToGet.Where(availFieldNames.Contains);
            // Any selected id missing from that list leaves fewer entries than fieldsCount. The
            // request is then refused rather than letting the CSV columns fall out of line with
            // selectedFields.
            if (selectFields.Count() < fieldsCount)
            {
                throw new Exception($"Error building '{table.Name}'. The fields no longer given by Google API " +
                                    $"({string.Join(", ", fieldsToGet.Except(selectFields))}). " +
                                    "Please delete them from tables and fields XML.");
            }

            // This selector is neccessary for all kind of reports
            var selector = new Selector
            {
                dateRange = dateRange,
                predicates = table.Predicates,
                fields = selectFields.ToArray()
            };

            // This definition uses the selector from above and takes neccessary predicates from the schema structure
            var reportDefinition = new ReportDefinition
            {
                reportType = table.ReportType,
                reportName = AdWordsDataConnectorConstants.AdwordsReport,
                downloadFormat = DownloadFormat.GZIPPED_CSV,
                dateRangeType = ReportDefinitionDateRangeType.CUSTOM_DATE,
                selector = selector
            };

            // Binds the definition to this user and API version; CreateReader calls GetResponse on
            // the result.
            return new ReportUtilities(user, AdWordsDataConnectorConstants.ApiVersion, reportDefinition);
        }

        /// <summary>
        /// Converts the current record into a new values array according to each field's column
        /// type. A cell that fails to convert becomes null for int, long, bool and numeric fields,
        /// while a bad date throws.
        /// </summary>
        private void RetrieveData()
        {
            // Declared outside the try so that the catch can log which field failed.
            int i = 0;
            try
            {
                values = new object[fieldsCount];
                for (i = 0; i < fieldsCount; i++)
                {
                    switch (selectedFields[i].Type)
                    {
                        case SqlDbType.DateTime:
                        case SqlDbType.Timestamp:
                            string datefield = reader.GetField(i);
                            // Only ten-character dates are accepted. Digits at positions 0–3, 5–6
                            // and 8–9 give the year, month and day, so a yyyy-MM-dd value parses
                            // whatever its separators are.
                            if (datefield.Length == 10)
                            {
                                int year = Int32.Parse(datefield.Substring(0, 4));
                                int month = Int32.Parse(datefield.Substring(5, 2));
                                int day = Int32.Parse(datefield.Substring(8, 2));
                                values[i] = new DateTime(year, month, day);
                            }
                            else
                            {
                                throw new Exception($"Unexpected date format ({datefield})");
                            }
                            break;
                        case SqlDbType.Int:
                            {
                                // A failed TryGetField stores null instead of throwing, so an
                                // empty or unparseable cell becomes null.
                                if (reader.TryGetField(i, out int intValue))
                                {
                                    values[i] = intValue;
                                }
                                else
                                {
                                    values[i] = null;
                                }
                                break;
                            }
                        case SqlDbType.BigInt:
                            {
                                if (reader.TryGetField(i, out long longValue))
                                {
                                    values[i] = longValue;
                                }
                                else
                                {
                                    values[i] = null;
                                }
                                break;
                            }
                        case SqlDbType.Bit:
                            {
                                if (reader.TryGetField(i, out bool boolValue))
                                {
                                    values[i] = boolValue;
                                }
                                else
                                {
                                    values[i] = null;
                                }
                                break;
                            }
                        case SqlDbType.Decimal:
                        case SqlDbType.Float:
                            {
                                string field = reader.GetField(i);

                                // A trailing percent sign is dropped without scaling, so "12.5%"
                                // becomes 12.5, not 0.125.
                                if (field.EndsWith("%"))
                                {
                                    field = field.TrimEnd('%');
                                }

                                // Parsing uses the current culture's number format, and a cell
                                // that does not parse becomes null.
                                if (double.TryParse(field, out double floatValue))
                                {
                                    // dividing by 1m because Google stores some currencies *1,000,000 for some obscure reasons
                                    values[i] = selectedFields[i].IsCurrency ? floatValue / 1000000 : floatValue;
                                }
                                else
                                {
                                    values[i] = null;
                                }
                                break;
                            }
                        default:
                            // Any other type, including NVarChar, keeps the raw CSV text.
                            values[i] = reader.GetField(i);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the failing field index together with that cell and the raw record, then
                // rethrows the original exception with its stack intact.
                AdWordsDataConnectorLogger.LogError(this, $"Error while retrieving data. Field number: {i}. " +
                                                          $"Field data: '{reader.Context.Record.ElementAtOrDefault(i) ?? string.Empty}'. " +
                                                          $"Record: '{reader.Context.RawRecord}'.", ex);
                throw;
            }
        }

        /// <summary>
        /// Pairs a schema field's name, AdWords id and currency flag with the SQL type of the
        /// caller's matching column.
        /// </summary>
        private class AdWordsSelectedField
        {
            public readonly string Name;
            public readonly string AdWordsId;
            public readonly SqlDbType Type;
            public readonly bool IsCurrency;

            public AdWordsSelectedField(string name, string id, SqlDbType type, bool isCurrency)
            {
                Name = name;
                AdWordsId = id;
                Type = type;
                IsCurrency = isCurrency;
            }
        }
    }
}
