#region

using System;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using OAuth2.Client;
using OAuth2.Infrastructure;

#endregion

namespace Fenbeno.Connectors.Base.OAuth2
{
	/// <summary>
	/// Builds the OAuth2 client of a web-API connector from its JSON config: ServiceName (the service of the
	/// /login/{service} and /auth/{service} endpoints, the connector's provider name), AuthorizeUri, TokenUri,
	/// RedirectUri, Scope and, optionally, ClientId and ClientSecret.
	/// </summary>
	public static class OAuth2ClientBuilder
	{
		public static string GetServiceName(string oauth2ConfigPath)
		{
			return (string)JObject.Parse(File.ReadAllText(oauth2ConfigPath))["ServiceName"];
		}

		/// <summary>
		/// True when the config names both ClientId and ClientSecret.
		/// </summary>
		public static bool CanCreateOauth2Client(string oauth2ConfigPath)
		{
			var configuration = JsonConvert.DeserializeObject<ClientConfiguration>(File.ReadAllText(oauth2ConfigPath));
			return !string.IsNullOrWhiteSpace(configuration.ClientId) && !string.IsNullOrWhiteSpace(configuration.ClientSecret);
		}

		public static OAuth2Client CreateOAuth2Client(string oauth2ConfigPath, string accessToken, string refreshToken, DateTime expiresAt)
		{
			return GetOAuth2ClientBuilder(oauth2ConfigPath, accessToken, refreshToken, expiresAt)(null, null);
		}

		/// <summary>
		/// The config is read now; the returned function builds the client with the given client id and secret
		/// (null keeps the config's), holding the given tokens.
		/// </summary>
		public static Func<string, string, OAuth2Client> GetOAuth2ClientBuilder(string oauth2ConfigPath, string accessToken, string refreshToken, DateTime expiresAt)
		{
			string json = File.ReadAllText(oauth2ConfigPath);

			return (clientId, clientSecret) =>
			{
				var configuration = JsonConvert.DeserializeObject<ClientConfiguration>(json);
				configuration.ClientId = clientId ?? configuration.ClientId;
				configuration.ClientSecret = clientSecret ?? configuration.ClientSecret;

				return new OAuth2Client(new RequestFactory(), configuration)
				{
					AccessToken = accessToken,
					RefreshToken = refreshToken,
					ExpiresAt = expiresAt
				};
			};
		}
	}
}
