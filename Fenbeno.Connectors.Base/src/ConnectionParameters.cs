#region

using System;
using System.Collections.Generic;

#endregion

namespace Fenbeno.Connectors.Base
{
	/// <summary>
	/// The connection settings a client hands to a connector, by name (ProviderType, Server, UserName, ...).
	/// </summary>
	[Serializable]
	public class ConnectionParameters
	{
		public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
	}

	[Serializable]
	public enum ServerBinarySerialization
	{
		Protobuf,
		Avro
	}

	[Serializable]
	public enum ServerDataBlockManagement
	{
		Plain,
		Chunked
	}

	[Serializable]
	public enum ServerPlatform
	{
		Net,
		Jvm
	}

	[Serializable]
	public enum ServerProtocol
	{
		/// <summary>
		/// Unknown is -1 so that 0 stays the first real protocol.
		/// </summary>
		Unknown = -1,
		Compact = 0,
		Binary = 1
	}

	[Serializable]
	public enum ServerTransport
	{
		/// <summary>
		/// Unknown is -1; the numeric values of the other members must stay stable since they are
		/// explicitly assigned.
		/// </summary>
		Unknown = -1,

		// ReSharper disable once InconsistentNaming
		Tcp = 0,
		Framed = 1,
		Http = 2,
		Pipes = 3,

		// ReSharper disable once InconsistentNaming
		Tls = 4,
		FramedTls = 5,
	}
}
