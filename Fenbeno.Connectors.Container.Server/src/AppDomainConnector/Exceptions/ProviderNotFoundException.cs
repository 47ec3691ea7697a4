/*
 * Exception for a provider that was not found; the constructor puts the name into both the message
 * and Provider.
 */
using System;

namespace Fenbeno.Connectors.Container.Server.AppDomainConnector.Exceptions
{
    public class ProviderNotFoundException : Exception
    {
        public ProviderNotFoundException(string provider)
            : base($"The specified provider {provider} was not found.")
        {
            Provider = provider;
        }

        public string Provider { get; private set; }
    }
}
