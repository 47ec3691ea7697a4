#region

using System;
using System.Configuration;
using System.Configuration.Internal;
using System.Linq;
using System.Reflection;
using System.Xml;

#endregion

namespace Fenbeno.Connectors.Base.Utils
{
	/// <summary>
	/// Makes one section of another configuration file (e.g. a plug-in's own "X.dll.config") visible through
	/// ConfigurationManager.GetSection; every other section still comes from the application's configuration.
	/// The file declares the section in its configSections, and the declared handler builds it.
	/// </summary>
	public static class AppConfigInjector
	{
		public static void Inject(string sectionName, string configFile)
		{
			var document = new XmlDocument();
			document.Load(configFile);
			var declaration = (XmlElement)document.SelectSingleNode($"/configuration/configSections/section[@name='{sectionName}']");
			var handler = (IConfigurationSectionHandler)Activator.CreateInstance(Type.GetType(declaration.GetAttribute("type"), true));
			var section = handler.Create(null, null, document.SelectSingleNode($"/configuration/{sectionName}"));

			lock (typeof(ConfigurationManager))
			{
				// The first GetSection sets up the framework's configuration system, which is then wrapped.
				ConfigurationManager.GetSection(sectionName);
				var field = typeof(ConfigurationManager).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
					.First(f => f.FieldType == typeof(IInternalConfigSystem));
				field.SetValue(null, new InjectedConfigSystem((IInternalConfigSystem)field.GetValue(null), sectionName, section));
			}
		}

		private class InjectedConfigSystem : IInternalConfigSystem
		{
			private readonly IInternalConfigSystem inner;
			private readonly string sectionName;
			private readonly object section;

			public InjectedConfigSystem(IInternalConfigSystem inner, string sectionName, object section)
			{
				this.inner = inner;
				this.sectionName = sectionName;
				this.section = section;
			}

			public object GetSection(string configKey) => configKey == sectionName ? section : inner.GetSection(configKey);

			public void RefreshConfig(string name) => inner.RefreshConfig(name);

			public bool SupportsUserConfig => inner.SupportsUserConfig;
		}
	}
}
