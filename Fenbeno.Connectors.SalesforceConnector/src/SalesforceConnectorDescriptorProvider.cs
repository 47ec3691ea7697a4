/*
 * Describes the Salesforce connector to the host and creates its reader. The descriptor names the
 * reader type and this provider by assembly-qualified name, files them under web services, and
 * carries this assembly's version plus two string properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Fenbeno.Connectors.Base;

namespace Fenbeno.Connectors.SalesforceConnector
{
    internal class SalesforceConnectorDescriptorProvider : IConnectorDescriptorProvider
    {
        private const string provider    = "SalesForce";
        private const string displayName = "Salesforce";
        /// <summary>
        /// Resolved once from the loaded assembly's path, so the ApiVersion property reports this
        /// assembly's file version, not its assembly version.
        /// </summary>
        private static readonly string location = typeof(SalesforceConnectorDescriptorProvider).Assembly.Location;

        public ConnectorDescriptor GetConnectorDescriptor()
        {
            return new ConnectorDescriptor(
                typeof(SalesforceDataConnector).AssemblyQualifiedName,
                provider,
                GetType().AssemblyQualifiedName,
                ConnectorCategory.WebService,
                displayName,
                GetType().Assembly.GetName().Version,
                new Dictionary<string, string>
                {
                    {"IsAccumulativeSupported", "true"},
                    {"ApiVersion", FileVersionInfo.GetVersionInfo(location).FileVersion}
                },
                null
            );
        }

        /// <summary>
        /// Each call returns a new, unopened connector.
        /// </summary>
        public IConnectorDataReader CreateConnector() => new SalesforceDataConnector();
    }
}
