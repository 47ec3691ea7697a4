/*
 * Builds one report table definition from a table XML element. The name, report type and
 * aggregation settings come from attributes, the predicates from predicates children, and the
 * fields are resolved by id against the field dictionary loaded earlier. A table without a fields
 * element is rejected.
 */
using Google.Api.Ads.AdWords.v201605;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Fenbeno.Connectors.Google.AdWordsConnector
{
    internal class AdWordsTable
    {
        public readonly string Name;
        public readonly ReportDefinitionReportType ReportType;
        public readonly string AggregationType;
        public readonly string AccumulateField;

        public readonly IList<AdWordsField> Fields;
        public readonly Predicate[] Predicates;

        public AdWordsTable(XElement table, IDictionary<string, AdWordsField> fields)
        {
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table), "Table node is empty.");
            }
            
            // Fetch main table settings
            table.TryGetAttribute("name", out Name, string.Empty);
            table.TryGetAttribute("report_type", out string reportType, string.Empty);
            ReportType = GetReportType(reportType);
            table.TryGetAttribute("aggregation_type", out AggregationType, string.Empty);
            table.TryGetAttribute("accumulate_by", out AccumulateField, null);

            // Add possibility to create tables without predicates
            var xPredicate = table.Elements("predicates");
            if (!xPredicate.Equals(XElement.EmptySequence))
            {
                // Predicate elements from all predicates children are flattened into one array,
                // which is passed unchanged into the report selector.
                Predicates = (from xvalue in xPredicate.Elements("predicate")
                              select new AdWordsPredicate(xvalue).Predicate)
                              .ToArray();
            }
            else
            {
                Predicates = new Predicate[0];
            }

            var xFields = table.Elements("fields");
            // A fields element is required, but one with no field children yields an empty list
            // without error.
            if (xFields.Any())
            {
                // Each entry is the shared object from the dictionary, so tables that list the
                // same id reference a single instance.
                Fields = (from xvalue in xFields.Elements("field")
                          select GetAdWordsField(xvalue, fields))
                          .ToArray();
            }
            else
            {
                throw new ArgumentException($"There are no fields defined in '{Name}' table.", "xFields");
            }
        }


        /// <summary>
        /// A numeric string is cast straight to the enum. Otherwise, substring checks that respect
        /// case run in order, and a later match overrides an earlier one. For example,
        /// "CampaignQuery" matches both Campaign and Query and ends as
        /// SEARCH_QUERY_PERFORMANCE_REPORT. No match, or an empty string, gives UNKNOWN.
        /// </summary>
        private ReportDefinitionReportType GetReportType(string reportType)
        {
            ReportDefinitionReportType rtype = ReportDefinitionReportType.UNKNOWN;
            if (int.TryParse(reportType, out int rt))
            {
                rtype = (ReportDefinitionReportType)rt;
            }
            else
            {
                if (reportType.Contains("Creative"))
                    rtype = ReportDefinitionReportType.AD_PERFORMANCE_REPORT;
                if (reportType.Contains("Keyword"))
                    rtype = ReportDefinitionReportType.KEYWORDS_PERFORMANCE_REPORT;
                if (reportType.Contains("Campaign"))
                    rtype = ReportDefinitionReportType.CAMPAIGN_PERFORMANCE_REPORT;
                if (reportType.Contains("Geographic"))
                    rtype = ReportDefinitionReportType.GEO_PERFORMANCE_REPORT;
                if (reportType.Contains("Query"))
                    rtype = ReportDefinitionReportType.SEARCH_QUERY_PERFORMANCE_REPORT;
            }
            return rtype;
        }

        AdWordsField GetAdWordsField(XElement field, IDictionary<string, AdWordsField> fields)
        {
            field.TryGetAttribute("id", out string id, string.Empty);
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentNullException(nameof(id), "Field ID is null or empty.");
            }

            // The dictionary is keyed by each field's Id, which is its alt_id when set, so tables
            // refer to such fields by alt_id.
            if (fields.TryGetValue(id, out AdWordsField res))
            {
                return res;
            }

            throw new ArgumentException($"Field with ID='{id}' doesn't exist.", nameof(id));
        }
    }
}
