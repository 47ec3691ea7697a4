/*
 * Writes this connector's log lines through a single log4net logger whose name includes the
 * version of the AdWords service in use. Each method has an extension form that prefixes the
 * caller's runtime type name, and a static form that takes a Type for callers with no instance.
 * Error lines read 'Type :: message', and debug lines read 'Type :: method :: message', with the
 * message part dropped when blank.
 */
using System;
using log4net;

namespace Fenbeno.Connectors.Google.AdWordsConnector
{
    internal static class AdWordsDataConnectorLogger
    {
        /// <summary>
        /// Created once in the static constructor and shared by all overloads.
        /// </summary>
        private static readonly ILog log;

        static AdWordsDataConnectorLogger()
        {
            log = LogManager.GetLogger($"Connector.GoogleAdWords [API {(global::Google.Api.Ads.AdWords.Lib.AdWordsService.v201605.ConstantDataService.Version)}]");
        }

        /// <summary>
        /// Uses the caller's type name as the log message and attaches the exception.
        /// </summary>
        public static void LogError(this object o, Exception ex)
        {
            log.Error(o.GetType().Name, ex);
        }

        public static void LogError(Type type, Exception ex)
        {
            log.Error(type.Name, ex);
        }

        public static void LogError(this object o, string message, Exception ex = null)
        {
            if (ex != null)
            {
                log.Error($"{o.GetType().Name} :: {message}", ex);
            }
            else
            {
                log.Error($"{o.GetType().Name} :: {message}");
            }
        }

        public static void LogError(Type type, string message, Exception ex = null)
        {
            if (ex != null)
            {
                log.Error($"{type.Name} :: {message}", ex);
            }
            else
            {
                log.Error($"{type.Name} :: {message}");
            }
        }

        /// <summary>
        /// Example: a call from AdWordsDataConnector with method 'OpenQuery' and no message writes
        /// 'AdWordsDataConnector :: OpenQuery'.
        /// </summary>
        public static void LogDebug(this object o, string method, string message = null)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                log.Debug($"{o.GetType().Name} :: {method}");
            }
            else
            {
                log.Debug($"{o.GetType().Name} :: {method} :: {message}");
            }
        }

        public static void LogDebug(Type type, string method, string message = null)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                log.Debug($"{type.Name} :: {method}");
            }
            else
            {
                log.Debug($"{type.Name} :: {method} :: {message}");
            }
        }

        public static bool IsDebugEnabled => log.IsDebugEnabled;
    }
}
