using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Globalization;

namespace Fenbeno.Connectors.Container.Tracing
{
    /// <summary>
    /// Tracing settings, read once from the "Tracing" section of the running program's configuration file
    /// (NameValueSectionHandler: &lt;Tracing&gt;&lt;add key="IsTracingEnabled" value="true"/&gt;&lt;/Tracing&gt;).
    /// A missing section or key keeps the default. The host sets AppRoot, and LogSender for the Custom sender type.
    /// </summary>
    public static class EtwSettings
    {
        private static readonly NameValueCollection section =
            ConfigurationManager.GetSection("Tracing") as NameValueCollection ?? new NameValueCollection();

        /// <summary>
        /// Folder the activity log file is relative to.
        /// </summary>
        public static string AppRoot { get; set; } = AppDomain.CurrentDomain.BaseDirectory;

        public static bool IsTracingEnabled { get; set; } = Get(nameof(IsTracingEnabled), false);
        public static bool IsTracingToSenderEnabled { get; set; } = Get(nameof(IsTracingToSenderEnabled), false);
        public static bool IsTracingToFileEnabled { get; set; } = Get(nameof(IsTracingToFileEnabled), false);
        public static string ActivityLogFile { get; set; } = Get(nameof(ActivityLogFile), "Logs/activity.log");
        public static int EventCounterIntervalSec { get; set; } = Get(nameof(EventCounterIntervalSec), 60);
        public static int SendBufferMaxCount { get; set; } = Get(nameof(SendBufferMaxCount), 100);

        /// <summary>
        /// Seconds between timed flushes of EventSender.
        /// </summary>
        public static double SendInterval { get; set; } = Get(nameof(SendInterval), 10.0);

        public static OutboundSenderType RemoteSenderType { get; set; } =
            Get(nameof(RemoteSenderType), OutboundSenderType.Nowhere);

        /// <summary>
        /// The sender used when RemoteSenderType is Custom; set by the host, not read from configuration.
        /// </summary>
        public static ILogSender LogSender { get; set; }

        /// <summary>
        /// Address of the Https sender; {0} takes Token.
        /// </summary>
        public static string RemoteEndpoint { get; set; } = Get(nameof(RemoteEndpoint), "https://localhost/logs/{0}");
        public static string Token { get; set; } = Get(nameof(Token), string.Empty);
        public static string RemoteHost { get; set; } = Get(nameof(RemoteHost), "127.0.0.1");
        public static int RemotePort { get; set; } = Get(nameof(RemotePort), 5000);

        private static T Get<T>(string key, T defaultValue)
        {
            var value = section[key];
            if (value == null)
            {
                return defaultValue;
            }
            return typeof(T).IsEnum
                ? (T)Enum.Parse(typeof(T), value, true)
                : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
