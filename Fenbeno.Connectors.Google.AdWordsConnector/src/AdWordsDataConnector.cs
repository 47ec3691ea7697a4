/*
 * Reads AdWords report rows for one or more client accounts through the host's connector
 * interface. OpenMetadata and OpenQuery both parse the ParametersJson connection parameter into
 * connParams, which later steps read for the auth code, refresh token, customer ID, account list
 * and date range. GetConnectorDetails trades a one-time auth code for a refresh token,
 * GetDatabaseNames lists the accounts under a manager, and the schema methods answer from the
 * static AdWordsSchema table. Reading is lazy: the first Read builds one report service per
 * managed account, then Read drains them in queue order, closing each before the next opens, so
 * rows from all accounts form one stream.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Google.Api.Ads.AdWords.Lib;
using Google.Api.Ads.AdWords.v201605;
using Google.Api.Ads.Common.Lib;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Base.Utils;

namespace Fenbeno.Connectors.Google.AdWordsConnector
{
    public class AdWordsDataConnector : IConnectorDataReader
    {
        /// <summary>
        /// Query stored by OpenQuery; InitReportServiceQueue reads its Table and Columns, so
        /// OpenQuery must come before the first Read.
        /// </summary>
        private Query query;
        /// <summary>
        /// Parameters parsed from ParametersJson; OpenConnection leaves this unchanged when that
        /// key is absent.
        /// </summary>
        private IDictionary<string, object> connParams;
        /// <summary>
        /// Report services still to be read, one per managed account; null until the first call to
        /// SwitchAccount, which builds it.
        /// </summary>
        private Queue<AdWordsReportService> reportServiceQueue;
        /// <summary>
        /// Service currently being read; GetValues and Close act on it, and SwitchAccount replaces
        /// it as each account runs out of rows.
        /// </summary>
        private AdWordsReportService reportService;

        static AdWordsDataConnector()
        {
            // Mono's System.Web swaps in its own configuration system on its first read (the registration), so
            // the injection follows it.
            AdWordsDataConnectorUtils.RegisterGoogleAdsSoapExtension();
            AdWordsDataConnectorUtils.AppConfigInjection();
        }

        /// <summary>
        /// Turns the AuthCode parameter into a refresh token, returned under the RefreshToken key,
        /// the same key CreateUserInstance later reads from connParams.
        /// </summary>
        public Dictionary<string, string> GetConnectorDetails()
        {
            this.LogDebug(nameof(GetConnectorDetails));

            try
            {
                #region AuthCode

                var authCode = connParams.TryGet<string>(AdWordsDataConnectorParams.AuthCode);
                if (string.IsNullOrWhiteSpace(authCode))
                {
                    throw new ArgumentNullException(nameof(authCode), "Auth code not provided.");
                }

                var refreshToken = FetchAccessAndRefreshTokens(authCode);

                #endregion

                return new Dictionary<string, string>
                {
                    {AdWordsDataConnectorParams.RefreshToken, refreshToken}
                };
            }
            catch (Exception e)
            {
                this.LogError(e);
                // Rethrows with the message only; the full exception was logged on the line above.
                throw new Exception(e.Message);
            }
        }

        public void OpenMetadata(ConnectionParameters parameters)
        {
            this.LogDebug(nameof(OpenMetadata));
            OpenConnection(parameters);
        }

        /// <summary>
        /// Lists client accounts reachable with the stored refresh token as 'customerId:name'
        /// strings, skipping accounts that can manage clients; a missing name becomes 'noemail'.
        /// Example: account 1234567890 named Shop yields '1234567890:Shop', whose part before ':'
        /// is what InitReportServiceQueue takes as the account ID.
        /// </summary>
        public List<string> GetDatabaseNames()
        {
            this.LogDebug(nameof(GetDatabaseNames));
            try
            {
                var retVal = new List<string>();

                var customerId = connParams.TryGet<string>(AdWordsDataConnectorParams.CustomerId);
                if (string.IsNullOrWhiteSpace(customerId))
                {
                    throw new ArgumentNullException(nameof(customerId), "Client customer ID not provided.");
                }

                var user = CreateUserInstance(customerId);
                if (user == null) throw new ArgumentNullException(nameof(user), "User instance not initialized.");

                var service =
                    (ManagedCustomerService) user.GetService(AdWordsService.v201605.ManagedCustomerService);

                // Create selector.
                var selector = new Selector
                {
                    fields = new[]
                    {
                        ManagedCustomer.Fields.CustomerId,
                        ManagedCustomer.Fields.Name,
                        ManagedCustomer.Fields.CanManageClients
                    },
                    paging = Paging.Default
                };

                try
                {
                    // Set initial values.
                    ManagedCustomerPage page;

                    // After each page the start index advances by the page size, and the loop
                    // stops once it reaches totalNumEntries; a page with null entries adds nothing
                    // but still advances. Example: with a page size of 100 and 250 entries, pages
                    // at 0, 100 and 200 are fetched and the loop ends at 300.
                    do
                    {
                        // Get serviced accounts.
                        page = service.get(selector);
                        if (page.entries != null)
                        {
                            retVal.AddRange(page.entries.Where(customer => !customer.canManageClients)
                                .Select(customer => $"{customer.customerId}:{(customer.name ?? "noemail")}"));
                        }
                        selector.paging.IncreaseOffset();
                    } while (selector.paging.startIndex < page.totalNumEntries);
                }
                catch (Exception e)
                {
                    // Any failure while listing is reported as an authentication problem, with the
                    // service's own message appended.
                    throw new Exception(
                        $"Authentication didn't pass Google's security validation. Please log in via the browser into your Google Adwords account, and retry. Details:\n{e.Message}",
                        e);
                }

                return retVal;
            }
            catch (Exception e)
            {
                this.LogError(e);
                throw new Exception(e.Message, e);
            }
        }

        public List<TableSchema> GetAllTablesSchema(string schemaName)
        {
            this.LogDebug(nameof(GetAllTablesSchema));

            // Lists every table in the static schema with an empty schema name; schemaName is not
            // used.
            return AdWordsSchema.Schema.Select(table => new TableSchema
            {
                Catalog = "Google Adwords",
                SchemaName = string.Empty,
                TableName = table.Value.Name,
                TableType = string.Empty
            }).ToList();
        }

        /// <summary>
        /// Columns are numbered from 1 in the schema entry's field order. Decimal fields get size
        /// 0, precision 15 and scale 9; other fields keep their declared size. sql and
        /// fetchRelations are not used.
        /// </summary>
        public TableSchema GetTableSchema(string schemaName, string tableName, string sql, bool fetchRelations)
        {
            this.LogDebug(nameof(GetTableSchema), tableName);
            try
            {
                AdWordsTable   tableEntry;
                if (!AdWordsSchema.Schema.TryGetValue(tableName, out tableEntry))
                {
                    throw new ArgumentException($"Table with name '{tableName}' doesn't exist.", "table");
                }

                var schema = new TableSchema
                {
                    Catalog = "Google Adwords",
                    SchemaName = schemaName,
                    TableName = tableName,
                    TableType = string.Empty
                };

                var order = 1;
                schema.Columns = tableEntry.Fields.Select(field =>
                {
                    var isdec = field.Type == SqlDbType.Decimal;
                    return new ColumnSchema
                    {
                        ColumnName = field.Name,
                        ColumnOrder = order++,
                        DbType = field.Type,
                        Size = isdec ? 0 : field.Size,
                        Precision = isdec ? 15 : 0,
                        Scale = isdec ? 9 : 0
                    };
                }).ToList();

                return schema;
            }
            catch (Exception e)
            {
                this.LogError(e);
                throw new Exception(e.Message, e);
            }
        }

        /// <summary>
        /// Always throws; this source offers no preview.
        /// </summary>
        public IDataReader GetPreviewData(Query q, int rowCount)
        {
            this.LogError("Preview not supported by Google AdWords.");
            throw new InvalidOperationException("Preview not supported by Google AdWords.");
        }

        /// <summary>
        /// Stores the query and parses parameters; no report is requested here, because the queue
        /// is built on the first Read.
        /// </summary>
        public void OpenQuery(ConnectionParameters parameters, Query adQuery)
        {
            this.LogDebug(nameof(OpenQuery));
            try
            {
                if (adQuery == null) throw new ArgumentNullException(nameof(adQuery));

                query = adQuery;
                OpenConnection(parameters);
            }
            catch (Exception e)
            {
                this.LogError(e);
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Returns the next row of the current account; when that account is exhausted, or none is
        /// open yet, SwitchAccount moves on to the next account that has rows. Returns false only
        /// when every queued account is drained.
        /// </summary>
        public bool Read()
        {
            if (reportService != null && reportService.Read()) return true;

            return SwitchAccount();
        }

        /// <summary>
        /// Meaningful only after Read returned true; returns the current service's row.
        /// </summary>
        public object[] GetValues()
        {
            return reportService.GetValues();
        }

        /// <summary>
        /// Closes only the current service; services still in the queue have not had CreateReader
        /// called.
        /// </summary>
        public void Close()
        {
            reportService?.Close();
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// A missing ParametersJson entry is not treated as an error: the method returns and
        /// connParams keeps its previous value.
        /// </summary>
        private void OpenConnection(ConnectionParameters parameters)
        {
            this.LogDebug(nameof(OpenConnection));
            try
            {
                if (parameters == null) throw new ArgumentNullException(nameof(parameters));
                string paramsJson;
                if (!parameters.Parameters.TryGetValue("ParametersJson", out paramsJson))
                {
                    return;
                }

                connParams = JsonParamsExtractor.Deserialize(paramsJson);
            }
            catch (Exception e)
            {
                this.LogError(e);
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Builds a user for one client account. The stored refresh token goes through
        /// RefreshAccessToken, a base user is created with the result and the customer ID, and its
        /// config is then set explicitly, including the skip flags so downloaded reports omit
        /// header, summary and column-header lines.
        /// </summary>
        private AdWordsUser CreateUserInstance(string customerId)
        {
            this.LogDebug(nameof(CreateUserInstance));
            try
            {
                var refreshToken = connParams.TryGet<string>(AdWordsDataConnectorParams.RefreshToken);
                if (string.IsNullOrWhiteSpace(refreshToken))
                {
                    throw new ArgumentNullException(nameof(refreshToken), "Refresh token not provided.");
                }
                AdWordsUser user;
                try
                {
                    var accessToken = RefreshAccessToken(refreshToken);

                    // Create a base user with the appropriate settings. 
                    user = CreateBaseUserInstance(accessToken, customerId);

                    var config = (AdWordsAppConfig) user.Config;

                    config.EnableGzipCompression = true;

                    config.OAuth2ClientId = "YOUR_OAUTH2_CLIENT_ID";
                    config.OAuth2ClientSecret = "YOUR_OAUTH2_CLIENT_SECRET";
                    config.OAuth2Mode = OAuth2Flow.APPLICATION;
                    config.OAuth2RefreshToken = accessToken;
                    config.Timeout = 100000;
                    config.AdWordsApiServer = "https://adwords.google.com";
                    config.DeveloperToken = "YOUR_DEVELOPER_TOKEN";
                    config.UserAgent = "LandaRo (gzip)"; 
                    config.SkipReportHeader = true;
                    config.SkipReportSummary = true;
                    config.SkipColumnHeader = true; 
                    config.ClientCustomerId = customerId;
                }
                catch (Exception e)
                {
                    throw new Exception($"Can't initialize adwords user instance for {customerId}. Details:\n{e.Message}", e);
                }
                return user;
            }
            catch (Exception e)
            {
                this.LogError(e);
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Each argument is added to the settings only when it is not blank.
        /// FetchAccessAndRefreshTokens therefore gets a user with neither, RefreshAccessToken one
        /// with only the token, and CreateUserInstance one with both.
        /// </summary>
        private AdWordsUser CreateBaseUserInstance(string oAuthRefreshToken = null, string clientCustomerId = null)
        {
            this.LogDebug(nameof(CreateBaseUserInstance));
            var config = new Dictionary<string, string>
            {
                {"useragent", "LandaRo (gzip)"},
                {"developerToken", "YOUR_DEVELOPER_TOKEN"},
                {"AdWordsApi.Server", "https://adwords.google.com"},
                {"Timeout", "100000"}, // 100 seconds default timeout
                {"EnableGzipCompression", "true"},
                {"OAuth2Mode", "APPLICATION"},
                {"AuthorizationMethod", "OAuth2"},
                {"OAuth2ClientId", "YOUR_OAUTH2_CLIENT_ID"},
                {"OAuth2ClientSecret", "YOUR_OAUTH2_CLIENT_SECRET"}
            };
            if (!string.IsNullOrWhiteSpace(oAuthRefreshToken))
            {
                config.Add("OAuth2RefreshToken", oAuthRefreshToken);
            }
            if (!string.IsNullOrWhiteSpace(clientCustomerId))
            {
                config.Add("ClientCustomerId", clientCustomerId);
            }

            // RetryCount is set on the config after construction, not through the settings
            // dictionary.
            return new AdWordsUser(config) {Config = {RetryCount = 3}};
        }

        /// <summary>
        /// Exchanges a one-time auth code with the application OAuth flow and returns only the
        /// refresh token.
        /// </summary>
        private string FetchAccessAndRefreshTokens(string authCode)
        {
            this.LogDebug(nameof(FetchAccessAndRefreshTokens));
            var provider = new OAuth2ProviderForApplications(CreateBaseUserInstance().Config);

            provider.FetchAccessAndRefreshTokens(authCode);

            return provider.RefreshToken;
        }

        /// <summary>
        /// Asks the provider to refresh with the given token and returns the provider's
        /// RefreshToken value, which CreateUserInstance passes on as the token for the account
        /// user.
        /// </summary>
        private string RefreshAccessToken(string oAuthRefreshToken)
        {
            this.LogDebug(nameof(RefreshAccessToken));
            var provider = new OAuth2ProviderForApplications(CreateBaseUserInstance(oAuthRefreshToken).Config);

            provider.RefreshAccessToken();

            return provider.RefreshToken;
        }

        /// <summary>
        /// Validates the query and parameters, then builds one report service per account ID, each
        /// with its own user. Date bounds come from StartDate and EndDate, or from the
        /// AdWordsDataConnectorConstants defaults. Every account's user, each with its own token
        /// refresh, is created before any report is read.
        /// </summary>
        private void InitReportServiceQueue()
        {
            this.LogDebug(nameof(InitReportServiceQueue));

            var reportName = query.Table;
            if (string.IsNullOrEmpty(reportName))
            {
                throw new ArgumentNullException("table", "Report name not provided.");
            }
            var fieldList = query.Columns;
            if (fieldList == null) throw new ArgumentNullException("columns", "Column list is not initialized.");
            if (fieldList.Count == 0) throw new ArgumentException("Column list is empty.", "columns");

            var accounts = connParams.TryGet<string[]>(AdWordsDataConnectorParams.ManagedAccounts);
            if (accounts == null) throw new ArgumentNullException(nameof(accounts), "Account list is not initialized.");
            if (accounts.Length == 0) throw new ArgumentException("Account list is empty.", nameof(accounts)); 
            var startDateText = connParams.TryGet<string>(AdWordsDataConnectorParams.StartDate) ?? AdWordsDataConnectorConstants.StartDateDefault;
            var endDateText = connParams.TryGet<string>(AdWordsDataConnectorParams.EndDate) ?? AdWordsDataConnectorConstants.EndDateDefault;

            var dateRange = new DateRange { max = endDateText, min = startDateText };

            reportServiceQueue = new Queue<AdWordsReportService>();

            // Keeps the text before the first ':', so '1234567890:Shop' becomes '1234567890'; an
            // entry without ':' is used whole.
            var clientCustomerIds = accounts.Select(val => val.Split(':')[0]).ToList();
            foreach (var accountId in clientCustomerIds)
            {
                reportServiceQueue.Enqueue(new AdWordsReportService(CreateUserInstance(accountId), reportName, fieldList, dateRange));
            }

            this.LogDebug(nameof(InitReportServiceQueue), $"Queue count: {reportServiceQueue.Count}");
        }

        /// <summary>
        /// Builds the queue on the first call, then dequeues accounts until one yields a row,
        /// skipping accounts with none. Example: with three accounts where the first is empty, the
        /// second is opened and its first row returned. Once the queue is empty this returns false,
        /// and later calls do not rebuild it because it is no longer null.
        /// </summary>
        private bool SwitchAccount()
        {
            this.LogDebug(nameof(SwitchAccount));
            try
            {
                if (reportServiceQueue == null)
                {
                    InitReportServiceQueue();
                }

                if (reportServiceQueue == null)
                {
                    throw new ArgumentNullException(nameof(reportServiceQueue), "Couldn't initialize report service queue.");
                }

                while (reportServiceQueue.Count > 0)
                {
                    // Closes the previous account's service before replacing it, so at most one
                    // reader is open at a time.
                    reportService?.Close();
                    reportService = reportServiceQueue.Dequeue();

                    // CreateReader runs before the first Read on each newly dequeued service.
                    reportService.CreateReader();
                    if (reportService.Read()) return true;
                }

                return false;
            }
            catch (Exception e)
            {
                this.LogError(e);
                throw new Exception(e.Message);
            }
        }
    }
}
