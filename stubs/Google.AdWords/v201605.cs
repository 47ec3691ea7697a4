// Stands in for Google.Api.Ads.AdWords.v201605 of the Google AdWords API library: the selector types, the managed
// customer service and the report definition service, answering from the stand-in's data file.
using System;
using System.Linq;
using Google.Api.Ads.AdWords.Lib;
using Newtonsoft.Json.Linq;

namespace Google.Api.Ads.AdWords.v201605
{
    public enum ReportDefinitionReportType
    {
        UNKNOWN,
        KEYWORDS_PERFORMANCE_REPORT,
        AD_PERFORMANCE_REPORT,
        CAMPAIGN_PERFORMANCE_REPORT,
        GEO_PERFORMANCE_REPORT,
        SEARCH_QUERY_PERFORMANCE_REPORT
    }

    public enum ReportDefinitionDateRangeType
    {
        CUSTOM_DATE
    }

    public enum DownloadFormat
    {
        CSV,
        GZIPPED_CSV
    }

    public enum PredicateOperator
    {
        UNKNOWN,
        EQUALS,
        NOT_EQUALS,
        IN,
        NOT_IN
    }

    public class Predicate
    {
        public string field;
        public PredicateOperator @operator;
        public string[] values;
    }

    /// <summary>min and max are yyyyMMdd.</summary>
    public class DateRange
    {
        public string min;
        public string max;
    }

    public class Paging
    {
        public int startIndex;
        public int numberResults;

        public static Paging Default => new Paging {startIndex = 0, numberResults = 100};

        public void IncreaseOffset() => startIndex += numberResults;
    }

    public class Selector
    {
        public string[] fields;
        public Predicate[] predicates;
        public DateRange dateRange;
        public Paging paging;
    }

    public class ManagedCustomer
    {
        public static class Fields
        {
            public const string CustomerId = "CustomerId";
            public const string Name = "Name";
            public const string CanManageClients = "CanManageClients";
        }

        public long customerId;
        public string name;
        public bool canManageClients;
    }

    public class ManagedCustomerPage
    {
        public ManagedCustomer[] entries;
        public int totalNumEntries;
    }

    public class ManagedCustomerService
    {
        private readonly AdWordsAppConfig config;

        internal ManagedCustomerService(AdWordsUser user)
        {
            config = (AdWordsAppConfig) user.Config;
        }

        /// <summary>
        /// The page of the accounts the data file lists under the user's client customer ID; past the end, entries
        /// is null.
        /// </summary>
        public ManagedCustomerPage get(Selector serviceSelector)
        {
            // Selector fields and predicates are ignored here: every account listed under the
            // client customer ID comes back with all members set, whereas the service fills only
            // the selected fields.
            var accounts = StubData.Load(config)["Accounts"]?[StubData.Key(config.ClientCustomerId)]?.ToObject<ManagedCustomer[]>()
                ?? throw new UnauthorizedAccessException(
                    $"AuthorizationError.USER_PERMISSION_DENIED: no access to customer '{config.ClientCustomerId}'.");
            var entries = accounts.Skip(serviceSelector.paging.startIndex).Take(serviceSelector.paging.numberResults).ToArray();
            return new ManagedCustomerPage {entries = entries.Length > 0 ? entries : null, totalNumEntries = accounts.Length};
        }
    }

    public class ReportDefinitionField
    {
        public string fieldName;
    }

    public class ReportDefinition
    {
        public ReportDefinitionReportType reportType;
        public string reportName;
        public DownloadFormat downloadFormat;
        public ReportDefinitionDateRangeType dateRangeType;
        public Selector selector;
    }

    public class ReportDefinitionService
    {
        private readonly AdWordsAppConfig config;

        internal ReportDefinitionService(AdWordsUser user)
        {
            config = (AdWordsAppConfig) user.Config;
        }

        /// <summary>
        /// Each field gets only a fieldName here; the service also reports its type, display name
        /// and other attributes.
        /// </summary>
        public ReportDefinitionField[] getReportFields(ReportDefinitionReportType reportType)
        {
            return OfferedFields(StubData.Load(config), reportType)
                .Select(name => new ReportDefinitionField {fieldName = name}).ToArray();
        }

        /// <summary>The fields the data file's "Fields" offers for the report type.</summary>
        internal static string[] OfferedFields(JObject data, ReportDefinitionReportType reportType)
        {
            return data["Fields"]?[reportType.ToString()]?.ToObject<string[]>()
                ?? throw new ArgumentException($"ReportDefinitionError.INVALID_REPORT_TYPE: {reportType}.");
        }
    }
}
