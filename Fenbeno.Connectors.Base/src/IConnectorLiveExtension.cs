/*
 * Declares extra connector operations over connection parameters: a manifest string, a connection
 * test and a long count for a query.
 */
#region

using System.Xml.Serialization;

#endregion

namespace Fenbeno.Connectors.Base
{
	public interface IConnectorLiveExtension
	{
		string GetManifest();

		void TestConnection(ConnectionParameters parameters);
		long Count(ConnectionParameters parameters, Query query);
	}
}
