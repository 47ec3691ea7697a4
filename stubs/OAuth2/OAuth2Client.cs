// Stands in for the OAuth2 client library: an authorization-code client for the provider endpoints its
// configuration names.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using OAuth2.Infrastructure;

namespace OAuth2.Client
{
    public class ClientConfiguration
    {
        public string AuthorizeUri { get; set; }
        public string TokenUri { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string RedirectUri { get; set; }
        public string Scope { get; set; }
    }

    public class OAuth2Client
    {
        private readonly RequestFactory factory;

        public OAuth2Client(RequestFactory factory, ClientConfiguration configuration)
        {
            this.factory = factory;
            Configuration = configuration;
        }

        public ClientConfiguration Configuration { get; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public DateTime ExpiresAt { get; set; }

        /// <summary>The provider's sign-in page asking for an authorization code sent back to the redirect URI.</summary>
        public string GetLoginLinkUri(string state = null)
        {
            var query = new NameValueCollection
            {
                { "response_type", "code" },
                { "client_id", Configuration.ClientId },
                { "redirect_uri", Configuration.RedirectUri },
                { "scope", Configuration.Scope },
                { "state", state }
            };
            return Configuration.AuthorizeUri + "?" + string.Join("&", query.AllKeys.Where(k => query[k] != null)
                .Select(k => k + "=" + Uri.EscapeDataString(query[k])));
        }

        /// <summary>Exchanges the "code" of the provider's callback at the token endpoint and keeps the tokens.</summary>
        public string GetToken(NameValueCollection parameters)
        {
            JObject reply = JObject.Parse(factory.Post(Configuration.TokenUri, new NameValueCollection
            {
                { "grant_type", "authorization_code" },
                { "code", parameters["code"] },
                { "client_id", Configuration.ClientId },
                { "client_secret", Configuration.ClientSecret },
                { "redirect_uri", Configuration.RedirectUri }
            }));
            AccessToken = (string)reply["access_token"];
            RefreshToken = (string)reply["refresh_token"];
            ExpiresAt = DateTime.Now.AddSeconds((int?)reply["expires_in"] ?? 0);
            return AccessToken;
        }
    }
}

namespace OAuth2.Infrastructure
{
    public class RequestFactory
    {
        /// <summary>POSTs the form (application/x-www-form-urlencoded) and returns the reply body.</summary>
        public string Post(string uri, NameValueCollection form)
        {
            using (var client = new WebClient())
            {
                return System.Text.Encoding.UTF8.GetString(client.UploadValues(uri, form));
            }
        }
    }
}
