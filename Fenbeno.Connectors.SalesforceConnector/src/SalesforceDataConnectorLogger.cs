using System;
using System.Reflection;
using Devart.Data.Salesforce;
using log4net;

namespace Fenbeno.Connectors.SalesforceConnector
{
    public static class SalesforceDataConnectorLogger
    {
        private static readonly ILog log;

        static SalesforceDataConnectorLogger()
        {
            // Uses the version of the assembly that defines SalesforceConnection, not this
            // connector's own assembly.
            var apiVersion = Assembly.GetAssembly(typeof(SalesforceConnection)).GetName().Version.ToString();
            log = LogManager.GetLogger("Connector.Salesforce" + $" [API v{apiVersion}]");
        }

        /// <summary>
        /// For example, ("GetTableSchema", "3 columns found.") becomes "GetTableSchema :: 3 columns
        /// found.".
        /// </summary>
        private static string Format(string method, string message) => method + " :: " + message;

        /// <summary>
        /// A call with a method name and an exception binds here, while a call with two strings
        /// binds to the overload below.
        /// </summary>
        public static void Debug(string method, Exception ex = null)
        {
            if (ex == null)
            {
                log.Debug(method);
            }
            else
            {
                log.Debug(method, ex);
            }
        }

        public static void Debug(string method, string message, Exception ex = null)
        {
            if (ex == null)
            {
                log.Debug(Format(method, message));
            }
            else
            {
                log.Debug(Format(method, message), ex);
            }
        }

        public static void Info(string method, Exception ex = null)
        {
            if (ex == null)
            {
                log.Info(method);
            }
            else
            {
                log.Info(method, ex);
            }
        }

        public static void Info(string method, string message, Exception ex = null)
        {
            if (ex == null)
            {
                log.Info(Format(method, message));
            }
            else
            {
                log.Info(Format(method, message), ex);
            }
        }

        public static void Error(string method, Exception ex = null)
        {
            if (ex == null)
            {
                log.Error(method);
            }
            else
            {
                log.Error(method, ex);
            }
        }

        public static void Error(string method, string message, Exception ex = null)
        {
            if (ex == null)
            {
                log.Error(Format(method, message));
            }
            else
            {
                log.Error(Format(method, message), ex);
            }
        }

    }
}
