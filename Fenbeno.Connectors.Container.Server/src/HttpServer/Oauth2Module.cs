/*
 * Exposes Nancy GET routes over the shared connector manager that drive an OAuth2
 * authorization-code login. /login/{service} resolves a client, building it from the clientId and
 * clientSecret query values when only a builder is registered, and redirects the browser to the
 * provider's login page. The provider then calls /auth/{service}, which needs that client already
 * cached, so for builder-based services login must come first. It exchanges the query for tokens
 * and renders them in the tokenInfo view. /register/{fileName} registers a connector from a JSON
 * config. Both OAuth routes answer 404 on a blank service or a missing client.
 */
using System;
using System.Collections.Specialized;

using log4net;

using Nancy;
using Nancy.Responses;

using OAuth2.Client;

using Newtonsoft.Json;


namespace Fenbeno.Connectors.Container.Server.HttpServer
{
    public class Oauth2Module : NancyModule
    {
        private static readonly ILog log = LogManager.GetLogger( typeof( Oauth2Module ).FullName );

        public Oauth2Module(IOAuth2ConnectorManager connectorManager )
        {
            // login and redirect
            Get["/login/{service}"] = parameters =>
                {
                    string service = parameters.service;

                    if( string.IsNullOrWhiteSpace( service ) )
                    {
                        log.Warn( "empty service called." );

                        return HttpStatusCode.NotFound;
                    }

                    string clientId = Request.Query[ "clientId" ];
                    string clientSecret = Request.Query[ "clientSecret" ];

                    // The credentials only matter the first time a builder-based service is used;
                    // afterwards the cached client is returned regardless of them.
                    OAuth2Client client = connectorManager.GetOAuth2Client( service, clientId, clientSecret );

                    if( client == null )
                    {
                        log.Warn( "Oauth2 client was not generated." );

                        return HttpStatusCode.NotFound;
                    }

                    // get redirect URI
                    string redirectUri = client.GetLoginLinkUri( null );

                    log.Debug( string.Format( "Login redirected to {0}", redirectUri ) );

                    return Response.AsRedirect( redirectUri );
                };


            // handle callback from authProvider, adding the authorization code
            Get["/auth/{service}"] = parameters =>
                {
                    string service = parameters.service;

                    if( string.IsNullOrWhiteSpace( service ) )
                    {
                        log.Warn( "empty service called." );

                        return HttpStatusCode.NotFound;
                    }

                    // No credentials are passed here, so the client must already exist, either
                    // registered with full credentials or built by an earlier /login call.
                    OAuth2Client client = connectorManager.GetOAuth2Client( service );

                    if( client == null )
                    {
                        log.Warn( "Oauth2 client was not generated." );

                        return HttpStatusCode.NotFound;
                    }

                    //creating forwarded request to server
                    NameValueCollection nvc = DynamicDictionaryToNameCollection( Request.Query );

                    string state = Guid.NewGuid().ToString();

                    // Any state value that came in the query is replaced by a fresh GUID before
                    // the token exchange.
                    nvc[ "state" ] = state;

                    client.GetToken( nvc );

                    //fill tokens info that was obtained after authorization procedure with Oauth2 data provider
                    string accessToken = client.AccessToken;
                    string refreshToken = client.RefreshToken;
                    // The expiry is converted to UTC and JSON-serialized, so ExpireAt holds a
                    // quoted ISO 8601 date string for the view.
                    DateTime expireAt = client.ExpiresAt.ToUniversalTime();

                    var tokenInfo = new TokenInfo()
                        {
                            AccessToken = accessToken,
                            RefreshToken = refreshToken,
                            ExpireAt = JsonConvert.SerializeObject( expireAt )
                        };

                    log.Debug( "Oauth2 tokens were received." );

                    return View["HttpServer/Views/tokenInfo.sshtml", tokenInfo];
                };


            // full path to connector json config
            Get["/register/{fileName}"] = parameters =>
                {
                    string fileName = parameters.fileName;

                    // The .json extension is appended to the route value, so /register/foo passes
                    // foo.json to the manager. OK is returned once registration does not throw.
                    connectorManager.RegisterConnector( String.Format( "{0}.json", fileName ) );

                    return HttpStatusCode.OK;
                };
        }


        /// <summary>
        /// Copies only non-null query values into a NameValueCollection for the OAuth2 library.
        /// Assigning to the string indexer converts each dynamic value to a string.
        /// </summary>
        private NameValueCollection DynamicDictionaryToNameCollection( DynamicDictionary query )
        {
            var nvc = new NameValueCollection();

            foreach( var key in query.Keys )
            {
                dynamic value = query[ key ];

                if( value != null )
                {
                    nvc[ key ] = query[ key ];
                }
            }
            return nvc;
        }
    }
}
