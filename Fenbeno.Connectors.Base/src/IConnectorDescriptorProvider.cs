/*
 * Pairs a connector's descriptor with a factory method returning its data reader.
 */
#region


#endregion

namespace Fenbeno.Connectors.Base
{
	public interface IConnectorDescriptorProvider
	{
		ConnectorDescriptor GetConnectorDescriptor();
		IConnectorDataReader CreateConnector();
	}
}
