/*
 * Contract for registering OAuth2 clients per service, from a config file path or a ready client,
 * and for looking them up or removing them.
 */
using OAuth2.Client;
namespace Fenbeno.Connectors.Container.Server.HttpServer
{
    public interface IOAuth2ConnectorManager
    {
        void RegisterConnector(string oauth2ConfigPath);
        void RegisterConnector(string service, OAuth2Client client);
        OAuth2Client GetOAuth2Client(string service, string clientId = null, string clientSecret = null);
        bool RemoveConnector(string service);
    }
}
