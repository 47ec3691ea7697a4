// Stands in for the AdWords ad service's data: one JSON file that the AdWordsApi setting StubDataFile names, read on
// every call (format in the README's AdWords section).
using System;
using System.IO;
using Google.Api.Ads.AdWords.Lib;
using Newtonsoft.Json.Linq;

namespace Google.Api.Ads
{
    internal static class StubData
    {
        /// <summary>Every call needs a signed-in user, i.e. an OAuth2 refresh token.</summary>
        public static JObject Load(AdWordsAppConfig config)
        {
            if (string.IsNullOrWhiteSpace(config.OAuth2RefreshToken))
                throw new InvalidOperationException("AuthenticationError.OAUTH_TOKEN_INVALID: no OAuth2 refresh token.");
            var folder = Path.GetDirectoryName(new Uri(typeof(StubData).Assembly.CodeBase).LocalPath) ?? "";
            return JObject.Parse(File.ReadAllText(Path.Combine(folder, config.StubDataFile)));
        }

        /// <summary>The customer ID under which the data file keeps an account: its digits without dashes.</summary>
        public static string Key(string customerId) => customerId?.Replace("-", "");
    }
}
