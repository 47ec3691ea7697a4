/*
 * Describes the AdWords connector to the host. GetConnectorDescriptor packages the connector
 * type's assembly-qualified name, provider key, this provider's type name, category, display name,
 * assembly version and a description dictionary. CreateConnector returns a new
 * AdWordsDataConnector on each call. The description dictionary is rebuilt on every read, so each
 * descriptor request builds an AdWordsUser for an authorization URL and reads this assembly's file
 * version from disk. The static constructor captures the assembly path and runs the app-config
 * injection before any member of this class is used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Google.Api.Ads.AdWords.Lib;
using Google.Api.Ads.Common.Lib;
using Fenbeno.Connectors.Base;

namespace Fenbeno.Connectors.Google.AdWordsConnector
{
    /// <summary>
    /// Google AdWords connector descriptor provider
    /// </summary>
    public class AdWordsConnectorDescriptorProvider : IConnectorDescriptorProvider
    {
        /// <summary>
        /// Path of this assembly's file, captured once in the static constructor and read by
        /// ConnectorDescription to report the file version as ApiVersion.
        /// </summary>
        private static readonly string location;

        static AdWordsConnectorDescriptorProvider()
        {
            location = typeof(AdWordsConnectorDescriptorProvider).Assembly.Location;
            // Runs the config injection on first use of this class, so the AdWordsApi settings are
            // in place before GetAuthTokenLink builds a user.
            AdWordsDataConnectorUtils.AppConfigInjection();
        }

        public ConnectorDescriptor GetConnectorDescriptor()
        {
            return new ConnectorDescriptor(ConnectorType.AssemblyQualifiedName,
                Provider,
                GetType().AssemblyQualifiedName,
                Category,
                DisplayName,
                GetType().Assembly.GetName().Version,
                ConnectorDescription);
        }

        public IConnectorDataReader CreateConnector()
        {
            return new AdWordsDataConnector();
        }

        /// <summary>
        /// Gets the consent URL from the user's OAuth provider; the cast throws
        /// InvalidCastException if that provider is of another type.
        /// </summary>
        private static string OAuth2Authorization(AdWordsUser user)
        {
            user.Config.OAuth2RedirectUri = null;

            return ((AdsOAuthProviderForApplications) user.OAuthProvider).GetAuthorizationUrl();
        }

        /// <summary>
        /// Builds a throwaway user from the same settings as
        /// AdWordsDataConnector.CreateBaseUserInstance, without refresh token or customer ID, only
        /// to obtain an authorization URL; evaluated anew on each access.
        /// </summary>
        private static string GetAuthTokenLink
        {
            get
            {
                var user = new AdWordsUser(new Dictionary<string, string>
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
                }) {Config = {RetryCount = 3}};

                return OAuth2Authorization(user);
            }
        }

        private static Type ConnectorType => typeof(AdWordsDataConnector);

        private static string Provider => "GoogleAdwords";

        private static string Category => ConnectorCategory.WebService;

        private static string DisplayName => "Google AdWords";

        private static Dictionary<string, string> ConnectorDescription
        {
            get
            {
                // GetAuthTokenLink and the file-version lookup both run here, on every descriptor
                // request.
                return new Dictionary<string, string>
                {
                    {"GetAuthTokenLink", GetAuthTokenLink},
                    {"ApiVersion", FileVersionInfo.GetVersionInfo(location).FileVersion}
                };
            }
        }
    }
}
