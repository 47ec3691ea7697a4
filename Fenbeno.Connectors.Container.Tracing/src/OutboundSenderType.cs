/*
 * Transport choices that LogSenderFactory maps to an ILogSender; Nowhere is the default value, 0.
 */
namespace Fenbeno.Connectors.Container.Tracing
{
    public enum OutboundSenderType
    {
        Nowhere,
        Tcp,
        Https,
        Udp,
        Custom
    }
}
