using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Fenbeno.Connectors.Base;

namespace RestDemoConnector
{
    /// <summary>
    /// Describes a web-API connector whose provider is the name of the folder it is installed in (e.g. Connectors/restdemo);
    /// its sign-in runs through the container's OAuth2 endpoints.
    /// </summary>
    public class RestDemoDescriptorProvider : IConnectorDescriptorProvider
    {
        public ConnectorDescriptor GetConnectorDescriptor()
        {
            // CodeBase is where the plug-in was installed; Location may be a shadow copy.
            string provider = Path.GetFileName(Path.GetDirectoryName(new Uri(GetType().Assembly.CodeBase).LocalPath));
            return new ConnectorDescriptor(typeof(RestDemoDescriptorProvider).FullName, provider, typeof(RestDemoDescriptorProvider).AssemblyQualifiedName,
                ConnectorCategory.WebService, "Rest demo", GetType().Assembly.GetName().Version, new Dictionary<string, string>
                {
                    { "ApiVersion", FileVersionInfo.GetVersionInfo(GetType().Assembly.Location).FileVersion },
                    { "OAuth2", "true" },
                    { "OAuth2Config", "oauth2.json" }
                });
        }

        public IConnectorDataReader CreateConnector()
        {
            throw new NotSupportedException("This connector only signs in.");
        }
    }
}
