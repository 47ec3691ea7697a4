/*
 * Transports the tool can use to reach the connector service.
 */
namespace Fenbeno.Connectors.Container.UpdateConnectors
{
    public enum ServerTransport
    {
        Tcp,
        Http,
        Pipes
    }
}
