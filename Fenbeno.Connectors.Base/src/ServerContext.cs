#region

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;

#endregion

namespace Fenbeno.Connectors.Base
{
	/// <summary>
	/// Where the running program lives and what its configuration file says. Each AppGroup is a
	/// section of the configuration file, read with NameValueSectionHandler:
	/// &lt;Server&gt;&lt;add key="Port" value="9095"/&gt;&lt;/Server&gt;.
	/// </summary>
	public class ServerContext
	{
		public enum AppGroup
		{
			Server,
			Thrift,
			Certificate,
			Service,
			Zk,
			Connector,
			Logger,
			HttpServer,
			Mongodb
		}

		public static ServerContext Current { get; } = new ServerContext();

		public string RootFolder => AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>
		/// The settings of one group, or null when the configuration file has no such section.
		/// </summary>
		public Dictionary<string, string> GetConfigParameters(AppGroup group)
		{
			var section = ConfigurationManager.GetSection(group.ToString()) as NameValueCollection;
			if (section == null)
			{
				return null;
			}

			var items = new Dictionary<string, string>();
			foreach (var key in section.AllKeys)
			{
				items[key] = section[key];
			}
			return items;
		}

		public static string GetLogRootFolder()
		{
			return Path.Combine(Current.RootFolder, "Logs");
		}

		public static string GetAppResourceRoot()
		{
			return Settings.ResourceRootFolder;
		}
	}
}
