/*
 * Maps the configured RemoteSenderType to an ILogSender. Nowhere gives a NullLogSender, Https
 * gives an HttpsLogSender and Custom gives the instance from EtwSettings.LogSender. Tcp, Udp and
 * unknown values throw ArgumentOutOfRangeException.
 */
using System;

namespace Fenbeno.Connectors.Container.Tracing
{
    public static class LogSenderFactory
    {
        public static ILogSender CreateLogSender()
        {
            switch (EtwSettings.RemoteSenderType)
            {
                case OutboundSenderType.Nowhere:
                    return new NullLogSender();
                case OutboundSenderType.Tcp:
                    throw new ArgumentOutOfRangeException();
                case OutboundSenderType.Https:
                    return new HttpsLogSender();
                case OutboundSenderType.Udp:
                    throw new ArgumentOutOfRangeException();
                case OutboundSenderType.Custom:
                    var sender = EtwSettings.LogSender;
                    // A missing custom sender throws; when this runs from EventSender's static
                    // setup, that surfaces as a TypeInitializationException.
                    if (sender == null)
                    {
                        throw new ArgumentNullException(nameof(ILogSender));
                    }

                    return sender;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
