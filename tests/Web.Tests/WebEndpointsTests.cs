/*
 * Exercises the OAuth2 routes of one WebServer that xUnit shares across all three tests through
 * IClassFixture, so issued tokens and registered services persist between them. /login redirects
 * to the provider's authorize URI with the configured client, and /auth exchanges a code and
 * renders the tokens. /register adds a service whose client must come in the login query. Only the
 * Auth test follows a redirect back to /auth, which is why Provider.Tokens can hold a single entry
 * there.
 */
using System;
using System.Net;
using OAuth2Provider;
using Xunit;

namespace Web.Tests
{
    /// <summary>The OAuth2 web endpoints of a started server, against the stand-in OAuth2 provider.</summary>
    public class WebEndpointsTests : IClassFixture<WebServer>
    {
        /// <summary>
        /// Set once by xUnit with the shared fixture.
        /// </summary>
        private readonly WebServer server;

        public WebEndpointsTests(WebServer server)
        {
            this.server = server;
        }

        [Fact]
        public void Login_RedirectsToTheProvidersSignIn_UnknownServiceIsNotFound()
        {
            var login = server.Get("login/restdemo");

            Assert.Equal(HttpStatusCode.SeeOther, login.StatusCode);
            // Built from the demo-id client in restdemo's oauth2.json, with redirect_uri escaped
            // by EscapeDataString. The query parameters must appear in exactly this order.
            Assert.Equal(server.Provider.AuthorizeUri + "?response_type=code&client_id=demo-id&redirect_uri="
                + Uri.EscapeDataString(server.BaseUri + "auth/restdemo") + "&scope=read", login.Location);
            Assert.Equal(HttpStatusCode.NotFound, server.Get("login/restnone").StatusCode);
        }

        [Fact]
        public void Auth_ExchangesTheCodeAndShowsTheTokens_AnUnknownCodeFails()
        {
            // Follows login's Location to the provider by hand, because Get never follows
            // redirects. The provider answers Found, pointing back at /auth with a code.
            var signIn = server.Get(server.Get("login/restother").Location);
            Assert.Equal(HttpStatusCode.Found, signIn.StatusCode);
            Assert.StartsWith(server.BaseUri + "auth/restother?code=", signIn.Location);

            var page = server.Get(signIn.Location);

            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            var issued = Assert.Single(server.Provider.Tokens);
            Assert.Contains($"<td id=\"accessToken\">{issued.Key}</td>", page.Body);
            Assert.Contains($"<td id=\"refreshToken\">{issued.Value}</td>", page.Body);
            // Expiry is compared only to the hour, after an HTML-escaped quote, so a few seconds
            // between issue and check do not matter.
            Assert.Contains($"<td id=\"expireAt\">&quot;{DateTime.UtcNow.AddSeconds(Provider.ExpiresIn):yyyy-MM-ddTHH}", page.Body);

            // A code the provider never issued makes the exchange fail with 500, while an unknown
            // service gives 404.
            Assert.Equal(HttpStatusCode.InternalServerError, server.Get("auth/restother?code=never-issued").StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, server.Get("auth/restnone?code=x").StatusCode);
        }

        [Fact]
        public void Register_AddsAConfigWhoseClientComesWithTheLogin()
        {
            // Before registration restbare is unknown, even when a client is given.
            Assert.Equal(HttpStatusCode.NotFound, server.Get("login/restbare?clientId=bare-id&clientSecret=bare-secret").StatusCode);

            Assert.Equal(HttpStatusCode.OK, server.Get("register/restbare").StatusCode);

            // restbare.json names no client, so a bare login fails. With clientId and clientSecret
            // in the query it redirects using that client.
            Assert.Equal(HttpStatusCode.NotFound, server.Get("login/restbare").StatusCode);
            var login = server.Get("login/restbare?clientId=bare-id&clientSecret=bare-secret");
            Assert.Equal(HttpStatusCode.SeeOther, login.StatusCode);
            Assert.Contains("client_id=bare-id", login.Location);
            Assert.Equal(HttpStatusCode.Found, server.Get(login.Location).StatusCode);
            // Once a login has supplied the client, later logins without the query redirect too.
            Assert.Equal(HttpStatusCode.SeeOther, server.Get("login/restbare").StatusCode);
        }
    }
}
