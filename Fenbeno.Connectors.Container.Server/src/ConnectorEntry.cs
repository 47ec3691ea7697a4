using System;
using Fenbeno.Connectors.Container.Server.AppDomainConnector;

namespace Fenbeno.Connectors.Container.Server
{
    /// <summary>
    /// One registered connector: what was loaded from where, and the generator of its wrappers.
    /// </summary>
    public class ConnectorEntry
    {
        public ConnectorEntry(ConnectorAssemblyInfo connectorAssemblyInfo, Func<DataConnectorWrapper> connectorGenerator)
        {
            ConnectorAssemblyInfo = connectorAssemblyInfo;
            ConnectorGenerator = connectorGenerator;
        }

        public ConnectorAssemblyInfo ConnectorAssemblyInfo { get; }

        public Func<DataConnectorWrapper> ConnectorGenerator { get; }
    }

    /// <summary>
    /// Folder is the connector's folder below the connectors folder, or null for an assembly lying in that folder itself.
    /// </summary>
    public class ConnectorAssemblyInfo
    {
        public string Provider { get; set; }
        public Version Version { get; set; }
        public string AssemblyName { get; set; }
        public string AssemblyFileName { get; set; }
        public string Folder { get; set; }
    }
}
