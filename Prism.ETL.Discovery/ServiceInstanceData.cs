using System.Collections.Generic;

namespace Prism.ETL.Discovery
{
    /// <summary>
    /// One service as announced to discovery: its name, the description shared by every instance of it, and the
    /// parameters of this instance (how to reach it).
    /// </summary>
    public class ServiceInstanceData
    {
        public string ServiceName { get; set; }
        public Dictionary<string, string> ServiceDescription { get; set; }
        public Dictionary<string, object> InstanceParameters { get; set; }
    }
}
