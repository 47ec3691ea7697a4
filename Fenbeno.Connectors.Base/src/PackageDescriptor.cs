/*
 * Describes a connector package: its provider type, its connector assembly file name and its file
 * list.
 */
using System.Collections.Generic;

namespace Fenbeno.Connectors.Base
{
    public class PackageDescriptor
    {
        public string ProviderType { get; set; }
        public string ConnectorAssemblyFileName { get; set; }
        public List<string> FileList { get; set; } = new List<string>();
    }
}
