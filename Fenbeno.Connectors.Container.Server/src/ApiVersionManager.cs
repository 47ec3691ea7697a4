/*
 * Reads version numbers from the executing assembly's attributes and decides whether a connector
 * descriptor declares an API version the container accepts. The check compares only major and
 * minor parts. A descriptor with no service description, or none holding the "ApiVersion" key, is
 * treated as 10.0.0.0.
 */
using System;
using System.Linq;
using System.Reflection;
using Fenbeno.Connectors.Base;

namespace Fenbeno.Connectors.Container.Server
{
    public static class ApiVersionManager
    {
        private const string apiVersion = "ApiVersion";

        /// <summary>
        /// Assumed for descriptors that declare no API version, so such connectors pass IsSupported
        /// only when the container's API version is 10.0.x.x.
        /// </summary>
        private static readonly Version defaultApiVersion = new Version(10, 0, 0, 0);
        /// <summary>
        /// Read from the file version attribute once, when the class is first used.
        /// </summary>
        internal static readonly Version ContainerApiVersion = GetApiVersion();

        public static Version GetApiVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Single throws if the attribute is missing or appears more than once, and the Version
            // constructor throws if its text is not a parseable version.
            var versionAttr = (AssemblyFileVersionAttribute)assembly.GetCustomAttributes(typeof(AssemblyFileVersionAttribute), true).Single();
            return new Version(versionAttr.Version);
        }

        public static Version GetProductVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var versionAttr = (AssemblyInformationalVersionAttribute)assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), true).Single();
            return new Version(versionAttr.InformationalVersion);
        }

        public static bool IsSupported(ConnectorDescriptor descriptor)
        {
            return descriptor.ConnectorApiVersion().Matches(ContainerApiVersion);
        }

        // try to extract the api version from the connectors, if not specified, 
        // assume it's the old version
        public static Version ConnectorApiVersion(this ConnectorDescriptor descriptor)
        {
            if (descriptor.ServiceDescription == null || !descriptor.ServiceDescription.TryGetValue(apiVersion, out string value))
            {
                return defaultApiVersion;
            }
            // A value that is present but malformed makes the Version constructor throw instead of
            // falling back to the default.
            return new Version(value);
        }

        public static Version GetContainerVersion()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // This is the assembly version, not the file version that ContainerApiVersion is built
            // from.
            return assembly.GetName().Version;
        }

        private static bool Matches(this Version version1, Version version2)
        {
            return version1.Minor == version2.Minor && version1.Major == version2.Major;
        }
    }
}
