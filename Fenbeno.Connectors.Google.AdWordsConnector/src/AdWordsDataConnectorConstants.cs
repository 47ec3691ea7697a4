namespace Fenbeno.Connectors.Google.AdWordsConnector
{
    internal static class AdWordsDataConnectorConstants
    {
        /// <summary>
        /// The AdWords API version.
        /// </summary>
        public const string ApiVersion = "v201605";

        /// <summary>
        /// The client identifier.
        /// </summary>
        public const string ClientIdentifier = "<CLIENT_ID>";

        /// <summary>
        /// Secret key.
        /// </summary>
        public const string ClientSecret = "<CLIENT_SECRET>";

        /// <summary>
        /// Fenbeno developer token.
        /// </summary>
        public const string FenbenoDeveloperToken = "<DEVELOPER_TOKEN>";

        /// <summary>
        /// The app config section name.
        /// </summary>
        public const string AppConfigSectionName = "AdWordsApi";

        /// <summary>
        /// The user agent parameter to do gzipped report downloads.
        /// http://code.google.com/p/google-api-adwords-dotnet/source/browse/trunk/src/examples/AdWords/v201605/AddCampaignsUsingBatchJob.cs#140
        /// http://code.google.com/p/google-api-adwords-dotnet/source/browse/trunk/src/examples/AdWords/v201605/ReportErrorHandling.cs#148
        /// </summary>
        public const string UserAgent = "PrismCubed (gzip)";

        /// <summary>
        /// The AdWords API server.
        /// </summary>
        public const string ApiServer = "https://adwords.google.com";
        
        public const string AdwordsReport = "AdWords Report";
        /// <summary>
        /// Default date range in yyyyMMdd form.
        /// </summary>
        public const string StartDateDefault = "20160301";
        public const string EndDateDefault = "20291201";
    }
}
