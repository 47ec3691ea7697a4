// Stands in for Google.Api.Ads.Common.Lib (AppConfig, OAuth2 providers, SOAP listener) of the Google AdWords API library:
// Google sign-in is not rebuilt; tokens are derived from the sign-in code given.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Services.Protocols;

namespace Google.Api.Ads.Common.Lib
{
    public enum OAuth2Flow
    {
        APPLICATION,
        SERVICE_ACCOUNT
    }

    public abstract class AppConfig
    {
        public string OAuth2ClientId { get; set; }
        public string OAuth2ClientSecret { get; set; }
        public string OAuth2RefreshToken { get; set; }
        public string OAuth2RedirectUri { get; set; }
        public OAuth2Flow OAuth2Mode { get; set; }
        public int Timeout { get; set; }
        public int RetryCount { get; set; }
        public bool EnableGzipCompression { get; set; }
    }

    public class OAuth2ProviderForApplications
    {
        private readonly AppConfig config;

        public OAuth2ProviderForApplications(AppConfig config)
        {
            this.config = config;
            RefreshToken = config.OAuth2RefreshToken;
        }

        public string AccessToken { get; private set; }

        public string RefreshToken { get; private set; }

        public string GetAuthorizationUrl()
        {
            return "https://accounts.google.com/o/oauth2/auth?response_type=code&access_type=offline" +
                   $"&client_id={Uri.EscapeDataString(config.OAuth2ClientId ?? "")}" +
                   $"&redirect_uri={Uri.EscapeDataString(config.OAuth2RedirectUri ?? "urn:ietf:wg:oauth:2.0:oob")}" +
                   "&scope=https%3A%2F%2Fwww.googleapis.com%2Fauth%2Fadwords";
        }

        /// <summary>The refresh token is "1/" and a hash of the client ID and the code; the access token hashes that.</summary>
        public void FetchAccessAndRefreshTokens(string authorizationCode)
        {
            if (string.IsNullOrWhiteSpace(authorizationCode))
                throw new ArgumentException("invalid_grant: no authorization code.");
            RefreshToken = "1/" + Hash(config.OAuth2ClientId + ":" + authorizationCode);
            AccessToken = "ya29." + Hash(RefreshToken);
        }

        /// <summary>Only a refresh token of this sign-in's form is accepted.</summary>
        public void RefreshAccessToken()
        {
            if (RefreshToken == null || !RefreshToken.StartsWith("1/"))
                throw new ArgumentException("invalid_grant: the refresh token was not issued by this sign-in.");
            AccessToken = "ya29." + Hash(RefreshToken);
        }

        private static string Hash(string text)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Take(16).Select(b => b.ToString("x2")));
        }
    }

    public class AdsOAuthProviderForApplications : OAuth2ProviderForApplications
    {
        public AdsOAuthProviderForApplications(AppConfig config) : base(config)
        {
        }
    }

    /// <summary>No SOAP goes over the wire here, so the listener has nothing to record.</summary>
    public class SoapListenerExtension : SoapExtension
    {
        public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute) => null;

        public override object GetInitializer(Type serviceType) => null;

        public override void Initialize(object initializer)
        {
        }

        public override void ProcessMessage(SoapMessage message)
        {
        }
    }
}
