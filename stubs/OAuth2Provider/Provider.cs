// Stands in for the OAuth2 provider of a web API (authorization-code grant). Plain: the sign-in page approves at
// once, codes and tokens are kept in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace OAuth2Provider
{
    /// <summary>
    /// Listens on http://127.0.0.1:Port/. GET /authorize?client_id=..&amp;redirect_uri=..[&amp;state=..] redirects (302)
    /// to redirect_uri?code=..[&amp;state=..] for a known client, 400 otherwise. POST /token with the form grant_type=
    /// authorization_code, code, client_id, client_secret, redirect_uri answers {"access_token", "refresh_token",
    /// "token_type", "expires_in"} once per code when the code was issued to that client and redirect URI and the
    /// secret is the client's; 400 {"error":"invalid_grant"} otherwise.
    /// </summary>
    public sealed class Provider : IDisposable
    {
        public const int ExpiresIn = 3600;

        private readonly IDictionary<string, string> secrets;
        private readonly ConcurrentDictionary<string, Tuple<string, string>> codes = new ConcurrentDictionary<string, Tuple<string, string>>();
        private readonly HttpListener listener = new HttpListener();

        public int Port { get; }
        public string AuthorizeUri => $"http://127.0.0.1:{Port}/authorize";
        public string TokenUri => $"http://127.0.0.1:{Port}/token";

        /// <summary>Tokens issued, access token to refresh token.</summary>
        public ConcurrentDictionary<string, string> Tokens { get; } = new ConcurrentDictionary<string, string>();

        /// <param name="secrets">client id to client secret</param>
        public Provider(IDictionary<string, string> secrets, int port = 0)
        {
            this.secrets = secrets;
            Port = port != 0 ? port : FreePort();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            // OAuth2Provider.exe port clientId:secret [clientId:secret ...]
            using (var provider = new Provider(args.Skip(1).Select(a => a.Split(new[] { ':' }, 2)).ToDictionary(a => a[0], a => a[1]), int.Parse(args[0])))
            {
                Console.WriteLine($"authorize: {provider.AuthorizeUri}  token: {provider.TokenUri}  (Enter stops)");
                Console.ReadLine();
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                HttpListenerResponse response = context.Response;
                string path = context.Request.Url.AbsolutePath;
                if (context.Request.HttpMethod == "GET" && path == "/authorize") Authorize(context.Request.QueryString, response);
                else if (context.Request.HttpMethod == "POST" && path == "/token") Token(context.Request, response);
                else response.StatusCode = 404;
                // Close, not Dispose: Mono's Dispose drops the kept-alive connection.
                response.Close();
            }
        }

        private void Authorize(System.Collections.Specialized.NameValueCollection query, HttpListenerResponse response)
        {
            string clientId = query["client_id"], redirectUri = query["redirect_uri"], state = query["state"];
            // response_type is never read, so any value, or none, gets a code, whereas the OAuth2
            // standard has the authorization endpoint require response_type=code.
            if (clientId == null || redirectUri == null || !secrets.ContainsKey(clientId))
            {
                response.StatusCode = 400;
                return;
            }
            string code = Guid.NewGuid().ToString("N");
            // A code stays valid until it is used, with no time limit, whereas OAuth2 codes are
            // meant to expire shortly after issue.
            codes[code] = Tuple.Create(clientId, redirectUri);
            response.Redirect(redirectUri + (redirectUri.Contains("?") ? "&" : "?") + "code=" + code
                + (state == null ? "" : "&state=" + Uri.EscapeDataString(state)));
        }

        private void Token(HttpListenerRequest request, HttpListenerResponse response)
        {
            string body;
            using (var reader = new StreamReader(request.InputStream)) body = reader.ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            JObject reply;
            if (form["grant_type"] == "authorization_code" && form["code"] != null
                && codes.TryRemove(form["code"], out var issued)
                && issued.Item1 == form["client_id"] && issued.Item2 == form["redirect_uri"]
                && secrets.TryGetValue(issued.Item1, out var secret) && secret == form["client_secret"])
            {
                string accessToken = Guid.NewGuid().ToString("N"), refreshToken = Guid.NewGuid().ToString("N");
                Tokens[accessToken] = refreshToken;
                // expires_in is only reported: nothing here expires or checks a token, and Tokens
                // only records what was issued.
                reply = new JObject { ["access_token"] = accessToken, ["refresh_token"] = refreshToken, ["token_type"] = "bearer", ["expires_in"] = ExpiresIn };
            }
            else
            {
                // Every failure answers invalid_grant, a refresh_token grant included, whereas the
                // OAuth2 standard answers unsupported_grant_type for an unsupported grant and
                // invalid_client for a wrong secret.
                response.StatusCode = 400;
                reply = new JObject { ["error"] = "invalid_grant" };
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString());
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose() => listener.Close();
    }
}
