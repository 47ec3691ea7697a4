/*
 * Exception carrying the name of a plugin parameter not marked serializable; the constructor sets
 * the name once and ParameterName exposes it.
 */
using System;

namespace Fenbeno.Connectors.Container.Server.AppDomainConnector.Exceptions
{
    public class InvalidParameterException : Exception
    {
        public InvalidParameterException(string parameterName)
            : base("The specified plugin parameter '" + parameterName + "' is not marked as serializeable.")
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; private set; }
    }
}
