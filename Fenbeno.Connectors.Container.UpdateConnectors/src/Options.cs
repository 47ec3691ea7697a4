/*
 * Declares the tool's command-line switches: a descriptor path, provider or session id for each
 * connector operation, flags for listing and syncing, and a switch that picks the JVM settings
 * over the CLR ones.
 */
using CommandLine;
using CommandLine.Text;

namespace Fenbeno.Connectors.Container.UpdateConnectors
{
    class Options
    {
        /// <summary>
        /// All operation options share set "conn", so the parser accepts them together, but Program
        /// acts only on the first non-empty one in its fixed order.
        /// </summary>
        [Option('a', "add", Required = false, HelpText = "Add connector. Usage: -a|--add fileName.json",
            SetName = "conn")]
        public string AddDescriptor { get; set; }

        [Option('u', "update", Required = false, HelpText = "Update connector. Usage: -u|--update fileName.json",
            SetName = "conn")]
        public string UpdateDescriptor { get; set; }

        [Option('r', "remove", Required = false, HelpText = "Remove connector. Usage: -r|--remove provider",
            SetName = "conn")]
        public string Provider { get; set; }

        [Option('l', "list", Required = false, HelpText = "List connectors info. Usage: -l|--list", SetName = "conn")]
        public bool List { get; set; }

        [Option('s', "sync", Required = false, HelpText = "Synchronize connectors. Usage: -s|--sync", SetName = "conn")]
        public bool Sync { get; set; }

        /// <summary>
        /// Has no SetName, so it combines with any operation; it only selects the "Jvm."
        /// configuration prefix.
        /// </summary>
        [Option('j', "jvm", Required = false, HelpText = "Connect to Jvm container. Usage: -j|--jvm")]
        public bool Jvm { get; set; }

        [Option('c', "close", Required = false, HelpText = "Close session, only in debug mode. Usage: -c|--close sessionid", SetName = "conn")]
        public string Close { get; set; }
    }
}
