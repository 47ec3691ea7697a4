// Stands in for the report download of the Google AdWords API library (Google.Api.Ads.AdWords.Util.Reports.ReportUtilities,
// Google.Api.Ads.Common.Util.Reports.ReportResponse): the account's rows of the report type from the stand-in's data file,
// within the date range and predicates, as CSV of the selected fields (gzipped for GZIPPED_CSV).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Google.Api.Ads.AdWords.Lib;
using Google.Api.Ads.AdWords.v201605;
using Google.Api.Ads.Common.Util.Reports;
using Newtonsoft.Json.Linq;

namespace Google.Api.Ads.Common.Util.Reports
{
    public class ReportResponse
    {
        internal ReportResponse(Stream stream)
        {
            Stream = stream;
        }

        public Stream Stream { get; }
    }
}

namespace Google.Api.Ads.AdWords.Util.Reports
{
    public class ReportUtilities
    {
        private readonly AdWordsAppConfig config;
        private readonly ReportDefinition definition;

        /// <summary>
        /// The version argument is ignored here; the library puts it into the report download URL.
        /// </summary>
        public ReportUtilities(AdWordsUser user, string version, ReportDefinition reportDefinition)
        {
            config = (AdWordsAppConfig) user.Config;
            definition = reportDefinition;
        }

        /// <summary>
        /// The report comes from the StubDataFile JSON, reread on each call, rather than an HTTP
        /// download; fields missing from its Fields list for the report type fail with
        /// ArgumentException.
        /// </summary>
        public ReportResponse GetResponse()
        {
            var data = StubData.Load(config);
            var selector = definition.selector;
            var unknown = selector.fields.Except(ReportDefinitionService.OfferedFields(data, definition.reportType)).ToList();
            if (unknown.Count > 0)
                throw new ArgumentException($"ReportDefinitionError.INVALID_FIELD_NAME_FOR_REPORT: {string.Join(", ", unknown)}.");

            var rows = (data["Reports"]?[StubData.Key(config.ClientCustomerId)]?[definition.reportType.ToString()] ?? new JArray())
                .Where(row => InRange((string) row["Date"], selector.dateRange)
                              && (selector.predicates ?? new Predicate[0]).All(p => Matches((string) row[p.field], p)));

            var csv = new StringBuilder();
            if (!config.SkipReportHeader)
                csv.Append(Line(new[] {$"{definition.reportName} ({selector.dateRange?.min}-{selector.dateRange?.max})"}));
            if (!config.SkipColumnHeader)
                csv.Append(Line(selector.fields));
            foreach (var row in rows)
                csv.Append(Line(selector.fields.Select(field => (string) row[field])));

            var bytes = Encoding.UTF8.GetBytes(csv.ToString());
            var body = new MemoryStream();
            if (definition.downloadFormat == DownloadFormat.GZIPPED_CSV)
                using (var gzip = new GZipStream(body, CompressionMode.Compress, true))
                    gzip.Write(bytes, 0, bytes.Length);
            else
                body.Write(bytes, 0, bytes.Length);
            body.Position = 0;
            return new ReportResponse(body);
        }

        /// <summary>A row's Date (yyyy-MM-dd) must lie within the range (yyyyMMdd); a row without one always does.</summary>
        private static bool InRange(string date, DateRange range)
        {
            var day = date?.Replace("-", "");
            return day == null || range == null ||
                   string.CompareOrdinal(day, range.min) >= 0 && string.CompareOrdinal(day, range.max) <= 0;
        }

        private static bool Matches(string value, Predicate predicate)
        {
            var listed = predicate.values.Contains(value);
            switch (predicate.@operator)
            {
                case PredicateOperator.EQUALS:
                case PredicateOperator.IN:
                    return listed;
                case PredicateOperator.NOT_EQUALS:
                case PredicateOperator.NOT_IN:
                    return !listed;
                default:
                    throw new ArgumentException($"PredicateError.INVALID_OPERATOR: {predicate.@operator} on {predicate.field}.");
            }
        }

        private static string Line(IEnumerable<string> values)
        {
            return string.Join(",", values.Select(v => v == null ? "" :
                       v.IndexOfAny(new[] {',', '"', '\n'}) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"")) + "\n";
        }
    }
}
