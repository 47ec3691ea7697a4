/*
 * Builds uniform log prefixes and exposes the connector's log4net logger. The static constructor
 * puts the Splunk client library's assembly version into the title once.
 */
using log4net;
using Splunk.Client;
using System.Reflection;

namespace Fenbeno.Connectors.SplunkConnector
{
    internal static class SplunkDataConnectorLogger
    {
        private static readonly string version;
        private static readonly string title;
        public static readonly ILog log;

        static SplunkDataConnectorLogger()
        {
            version = Assembly.GetAssembly(typeof(Service)).GetName().Version.ToString();
            title = $"{nameof(SplunkDataConnector)} [API v{version}]";
            log = LogManager.GetLogger("Connector.Splunk");
        }

        /// <summary>
        /// For example Format("Read") gives the title, then " :: Read".
        /// </summary>
        public static string Format(string method) =>
            $"{title} :: {method}";

        public static string Format(string method, string message) =>
            $"{title} :: {method} :: {message}";
    }
}
