/*
 * Describes the Splunk connector to the host framework and creates its data connector.
 * GetConnectorDescriptor reports the assembly-qualified names of the connector and of this
 * factory, the assembly version, and an ApiVersion connection parameter.
 */
using Fenbeno.Connectors.Base;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace Fenbeno.Connectors.SplunkConnector
{
    internal class SplunkConnectorDescriptorProvider : IConnectorDescriptorProvider
    {
        /// <summary>
        /// Path of this connector's own assembly, read once; its file version becomes the
        /// ApiVersion parameter.
        /// </summary>
        private static readonly string location = typeof(SplunkConnectorDescriptorProvider).Assembly.Location;
        private const string provider = "Splunk";
        private const string displayName = "Splunk";

        public ConnectorDescriptor GetConnectorDescriptor()
        {
            return new ConnectorDescriptor(
                type: typeof(SplunkDataConnector).AssemblyQualifiedName,
                provider: provider,
                factoryType: GetType().AssemblyQualifiedName,
                category: ConnectorCategory.WebService,
                displayName: displayName,
                version: GetType().Assembly.GetName().Version,
                connectionParameters: new Dictionary<string, string>
                {
                    { "ApiVersion"  , FileVersionInfo.GetVersionInfo(location).FileVersion }
                });
        }

        /// <summary>
        /// Each call returns a new, unopened connector that holds no connection state.
        /// </summary>
        public IConnectorDataReader CreateConnector()
        {
            return new SplunkDataConnector();
        }
    }
}
