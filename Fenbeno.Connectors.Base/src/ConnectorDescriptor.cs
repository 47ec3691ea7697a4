#region

using System;
using System.Collections.Generic;

#endregion

namespace Fenbeno.Connectors.Base
{
	/// <summary>
	/// What a connector tells the container about itself: the reader type, the provider name it
	/// serves, the factory that creates readers, and its service (connectionParameters) and
	/// instance descriptions.
	/// </summary>
	[Serializable]
	public class ConnectorDescriptor
	{
		public ConnectorDescriptor(string type, string provider, string factoryType, string category, string displayName,
			Version version, Dictionary<string, string> connectionParameters, Dictionary<string, string> instanceParameters = null)
		{
			TypeName = type;
			Provider = provider;
			FactoryTypeName = factoryType;
			Category = category;
			DisplayName = displayName;
			Version = version;
			ServiceDescription = connectionParameters ?? new Dictionary<string, string>();
			InstanceDescription = instanceParameters ?? new Dictionary<string, string>();
		}

		public string TypeName { get; }
		public string Provider { get; }
		public string FactoryTypeName { get; }
		public string Category { get; }
		public string DisplayName { get; }
		public Version Version { get; }
		public Dictionary<string, string> ServiceDescription { get; }
		public Dictionary<string, string> InstanceDescription { get; }
	}

	public static class ConnectorCategory
	{
		public const string WebService = "WebService";
	}
}
