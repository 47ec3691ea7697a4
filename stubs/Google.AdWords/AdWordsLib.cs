// Stands in for Google.Api.Ads.AdWords.Lib (AdWordsUser, AdWordsAppConfig, AdWordsService) of the Google AdWords API
// library: settings come from the "AdWordsApi" configuration section, overridden by those a user is built with.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using Google.Api.Ads.AdWords.v201605;
using Google.Api.Ads.Common.Lib;

namespace Google.Api.Ads.AdWords.Lib
{
    public class AdWordsAppConfig : AppConfig
    {
        public AdWordsAppConfig(IDictionary<string, string> overrides)
        {
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (ConfigurationManager.GetSection("AdWordsApi") is IDictionary section)
                foreach (DictionaryEntry entry in section)
                    settings[(string)entry.Key] = (string)entry.Value;
            foreach (var entry in overrides)
                settings[entry.Key] = entry.Value;

            settings.TryGetValue("OAuth2ClientId", out var clientId);
            // Only these five settings are read; DeveloperToken, UserAgent, the Skip flags and the
            // rest keep their defaults, whereas the library reads them from the section too.
            settings.TryGetValue("OAuth2ClientSecret", out var clientSecret);
            settings.TryGetValue("OAuth2RefreshToken", out var refreshToken);
            settings.TryGetValue("ClientCustomerId", out var clientCustomerId);
            settings.TryGetValue("StubDataFile", out var stubDataFile);
            OAuth2ClientId = clientId;
            OAuth2ClientSecret = clientSecret;
            OAuth2RefreshToken = refreshToken;
            ClientCustomerId = clientCustomerId;
            StubDataFile = stubDataFile;
        }

        public string ClientCustomerId { get; set; }
        public string DeveloperToken { get; set; }
        public string UserAgent { get; set; }
        public string AdWordsApiServer { get; set; }
        public bool SkipReportHeader { get; set; }
        public bool SkipColumnHeader { get; set; }

        /// <summary>The stand-in writes no summary row, whatever this says.</summary>
        public bool SkipReportSummary { get; set; }

        /// <summary>The stand-in's data file (see StubData); a relative path is taken from this assembly's folder.</summary>
        public string StubDataFile { get; set; }
    }

    public class AdWordsUser
    {
        public AdWordsUser(Dictionary<string, string> headers)
        {
            Config = new AdWordsAppConfig(headers);
        }

        public AppConfig Config { get; }

        /// <summary>
        /// Each read builds a new provider, so tokens fetched through it are lost on the next read;
        /// the library keeps one settable provider.
        /// </summary>
        public AdsOAuthProviderForApplications OAuthProvider => new AdsOAuthProviderForApplications(Config);

        public object GetService(ServiceSignature signature) => signature.Create(this);
    }

    public class ServiceSignature
    {
        internal readonly Func<AdWordsUser, object> Create;

        internal ServiceSignature(string version, Func<AdWordsUser, object> create)
        {
            Version = version;
            Create = create;
        }

        public string Version { get; }
    }

    public static class AdWordsService
    {
        public static class v201605
        {
            public static readonly ServiceSignature ManagedCustomerService =
                new ServiceSignature("v201605", user => new ManagedCustomerService(user));

            public static readonly ServiceSignature ReportDefinitionService =
                new ServiceSignature("v201605", user => new ReportDefinitionService(user));

            /// <summary>
            /// Getting this service throws here; the library returns a ConstantDataService.
            /// </summary>
            public static readonly ServiceSignature ConstantDataService = new ServiceSignature(
                "v201605", user => throw new NotSupportedException("The stand-in serves no constant data."));
        }
    }
}
