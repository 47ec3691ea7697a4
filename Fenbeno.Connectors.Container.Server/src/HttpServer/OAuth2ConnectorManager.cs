/*
 * Keeps one OAuth2 client per service name, lower-cased so lookups ignore case. A config file
 * either yields a ready client at registration, or else a deferred builder. GetOAuth2Client runs
 * that builder once with the caller's clientId and clientSecret, and the built client then
 * replaces the builder. Both concurrent maps are shared by all callers, and removal clears a
 * service from both.
 */
using System;
using System.Collections.Concurrent;

using Prism.ETL.Shared;

using Fenbeno.Connectors.Base.OAuth2;

using OAuth2.Client;

using OAuth2.Infrastructure;


namespace Fenbeno.Connectors.Container.Server.HttpServer
{
    public class OAuth2ConnectorManager : IOAuth2ConnectorManager
    {
        readonly ConcurrentDictionary<string, OAuth2Client> oauth2Map = new ConcurrentDictionary<string, OAuth2Client>();

        readonly ConcurrentDictionary<string, Func<string, string, OAuth2Client>> oauth2InitMap
            = new ConcurrentDictionary<string, Func<string, string, OAuth2Client>>();

        public void RegisterConnector( string oauth2ConfigPath )
        {
            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace( oauth2ConfigPath, "oauth2ConfigPath" );

            // The service name read from the config becomes the key. Registering the same service
            // again overwrites the earlier entry in whichever map it lands in.
            string service = OAuth2ClientBuilder.GetServiceName( oauth2ConfigPath ).ToLowerInvariant();

            if( string.IsNullOrWhiteSpace( service ) )
            {
                throw new ArgumentException( "Provider name can not be empty" );
            }

            //for the common case where full information (clientId and clientSecret) exists
            if( OAuth2ClientBuilder.CanCreateOauth2Client( oauth2ConfigPath ) )
            {
                var client = OAuth2ClientBuilder.CreateOAuth2Client( oauth2ConfigPath, null, null, default( DateTime ) );

                oauth2Map[ service ] = client;
            }
            else
            {
                Func<string, string, OAuth2Client> initFunc = OAuth2ClientBuilder.GetOAuth2ClientBuilder( oauth2ConfigPath, null, null, default( DateTime ) );

                oauth2InitMap[ service ] = initFunc;
            }
        }


        public void RegisterConnector(string service, OAuth2Client client)
        {
            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace( service, "service" );

            oauth2Map[ service.ToLowerInvariant() ] = client;
        }


        public OAuth2Client GetOAuth2Client( string service, string clientId = null, string clientSecret = null )
        {
            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace( service, "service" );

            string key = service.ToLowerInvariant();

            // A ready client takes precedence over any pending builder and is returned even when
            // credentials are passed.
            if( oauth2Map.TryGetValue( key, out OAuth2Client client ) )
            {
                return client;
            }

            // Without a ready client, both credentials are needed to run a builder. If either is
            // null, the result is null.
            if( clientId == null || clientSecret == null )
            {
                return null;
            }

            if( !oauth2InitMap.TryGetValue( key, out Func<string, string, OAuth2Client> func ) )
            {
                return null;
            }

            // The built client is cached and the builder dropped, so later calls without
            // credentials find it in the first map.
            client = func( clientId, clientSecret );

            oauth2Map[ key ] = client;

            oauth2InitMap.TryRemove( key, out Func<string, string, OAuth2Client> f );

            return client;
        }


        public bool RemoveConnector( string service )
        {
            ValidationUtils.ArgumentNotNullOrEmptyOrWhitespace( service, "service" );

            string key = service.ToLowerInvariant();

            bool removedClient = oauth2Map.TryRemove( key, out OAuth2Client dummy );
            bool removedBuilder = oauth2InitMap.TryRemove( key, out Func<string, string, OAuth2Client> dummy2 );

            // True if the service had either a ready client or a pending builder.
            return removedClient || removedBuilder;
        }
    }
}
