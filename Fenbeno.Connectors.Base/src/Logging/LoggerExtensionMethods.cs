using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using log4net;
using log4net.Core;
using Newtonsoft.Json;

namespace Fenbeno.Connectors.Base.Logging
{
    /// <summary>
    /// Logger common methods
    /// </summary>
    public static class LoggerExtensionMethods
    {
        public const string StructuredLogSuffix = " \t\t  ";
        public const string LogVersion = "1.0";
        public const string ParamLogVersion = "Log_Version";
        public const string ParamLogMessage = "Log_Message";
        public const string ParamLogThread = "Log_Thread";
        public const string ParamLogLevel = "Log_Level";
        public const string ParamLogCategory = "Log_Component";
        public const string ParamLogTime = "Log_DateTime";
        public const string ParamLogException = "Log_Exception";
        public const string ParamLogType = "Log_Type";
        public const string ParamAppTypeName = "appTypeName";
        public const string ParamLogHeaders = "@logHeaders";
        public const string ParamStopwatch = "@stopWatch";
        internal const string ParamLogParameters = "@logParameters";

        //LogMessage fields
        //where the data came from: connectors are different
        public const string Provider = "provider";
        public const string FwApiVersion = "fwApiVersion";
        public const string ConnectorVersion = "connectorVersion";
        public const string FenbenoVersion = "fenbenoVersion";

        //Action fields
        public const string ActionId = "actionId";
        public const string ActionName = "actionName";
        public const string ActionDuration = "actionDuration";
        public const string ActionStatus = "actionStatus";
        public const string Id = "Id";

        //other parameters
        public const string TableName = "tableName";
        public const string Columns = "columns";
        public const string ColumnCount = "columnCount";

        public const string DatabaseNames = "databaseNames";
        public const string QueryType = "queryType";
        public const string QueryExpresssion = "query";
        public const string TotalSize = "totalSize";
        public const string NumberOfChunks = "numberOfChunks";

        /// <summary>
        /// Logs string according to the specified log4net level
        /// </summary>
        /// <param name="log">Logger super-interface</param>
        /// <param name="level">Level to log as</param>
        /// <param name="message">Message to log</param>
        /// <param name="ex">Exception to log</param>
        public static void Log(this ILog log, Level level, string message, Exception ex = null)
        {
            // Off is checked before the level chain so it returns quietly instead of reaching the
            // out-of-range throw.
            if (level == Level.Off) return;
            // A known level whose check is disabled falls through every branch and returns without
            // logging; only an unknown level reaches the throw.
            if (level == Level.Fatal && log.IsFatalEnabled)
                log.Fatal(message, ex);
            else if (level == Level.Error && log.IsErrorEnabled)
                log.Error(message, ex);
            else if (level == Level.Warn && log.IsWarnEnabled)
                log.Warn(message, ex);
            else if (level == Level.Info && log.IsInfoEnabled)
                log.Info(message, ex);
            else if (level == Level.Debug && log.IsDebugEnabled)
                log.Debug(message, ex);
            else if (level == Level.Trace) return;
            else if (level != Level.Fatal && level != Level.Error && level != Level.Warn && level != Level.Info && level != Level.Debug)
                throw new ArgumentOutOfRangeException("Level");
        }

        /// <summary>
        /// Logs the string at the debug level
        /// </summary>
        /// <param name="logger">An object to log to</param>
        /// <param name="text">The text to log</param>
        /// <param name="parameters">
        /// The map od parameters to add
        /// to the Log output
        /// </param>
        /// <param name="exception">An exception to be logged</param>
        public static void Debug(this ILog logger, string text,
            IDictionary<string, object> parameters, Exception exception = null)
        {
            // A null exception is passed on unchanged to log4net.
            Log(logger, Level.Debug, text, parameters, exception);
            
        }

        /// <summary>
        /// Logs the string at the info level
        /// </summary>
        /// <param name="logger">An object to log to</param>
        /// <param name="text">The text to log</param>
        /// <param name="parameters">
        /// The map od parameters to add
        /// to the Log output
        /// </param>
        /// <param name="exception">An exception to be logged</param>
        public static void Info(this ILog logger, string text,
            IDictionary<string, object> parameters, Exception exception = null)
        {
            Log(logger, Level.Info, text, parameters, exception);
        }

        /// <summary>
        /// Logs the string at the warn level
        /// </summary>
        /// <param name="logger">An object to log to</param>
        /// <param name="text">The text to log</param>
        /// <param name="parameters">
        /// The map od parameters to add
        /// to the Log output
        /// </param>
        /// <param name="exception">An exception to be logged</param>
        public static void Warn(this ILog logger, string text,
            IDictionary<string, object> parameters, Exception exception = null)
        {
            Log(logger, Level.Warn, text, parameters, exception);
        }

        /// <summary>
        /// Logs the string at the error level
        /// </summary>
        /// <param name="logger">An object to log to</param>
        /// <param name="text">The text to log</param>
        /// <param name="parameters">
        /// The map od parameters to add
        /// to the Log output
        /// </param>
        /// <param name="exception">An exception to be logged</param>
        public static void Error(this ILog logger, string text,
            IDictionary<string, object> parameters, Exception exception = null)
        {
            Log(logger, Level.Error, text, parameters, exception);
        }

        /// <summary>
        /// Logs the string at the fatal level
        /// </summary>
        /// <param name="logger">An object to log to</param>
        /// <param name="text">The text to log</param>
        /// <param name="parameters">
        /// The map od parameters to add
        /// to the Log output
        /// </param>
        /// <param name="exception">An exception to be logged</param>
        public static void Fatal(this ILog logger, string text,
            IDictionary<string, object> parameters, Exception exception = null)
        {
            Log(logger, Level.Fatal, text, parameters, exception);
        }

        /// <summary>
        /// Logs a formatted message using the given arguments
        /// </summary>
        /// <param name="log">Logger</param>
        /// <param name="level">Level to log as</param>
        /// <param name="message">Message to log</param>
        /// <param name="args">Arguments to pass into the log message formatting</param>
        public static void LogFormat(this ILog log, Level level, string message, params object[] args)
        {

            if (level == Level.Off) return;
            // Same dispatch as Log, with formatting left to log4net so the arguments are only
            // formatted when the level is enabled.
            if (level == Level.Fatal && log.IsFatalEnabled)
                log.FatalFormat(message, args);
            else if (level == Level.Error && log.IsErrorEnabled)
                log.ErrorFormat(message, args);
            else if (level == Level.Warn && log.IsWarnEnabled)
                log.WarnFormat(message, args);
            else if (level == Level.Info && log.IsInfoEnabled)
                log.InfoFormat(message, args);
            else if (level == Level.Debug && log.IsDebugEnabled)
                log.DebugFormat(message, args);
            else if (level == Level.Trace) return;
            else if (level != Level.Fatal && level != Level.Error && level != Level.Warn && level != Level.Info && level != Level.Debug)
                throw new ArgumentOutOfRangeException("Level");
        }

        /// <summary>
        /// Serializes exception into a JSON
        /// </summary>
        /// <param name="ex">Exception to serialize</param>
        /// <returns>JSON string representing the exception</returns>
        internal static string CreateJsonFromException(this Exception ex)
        {
            // Type holds the short type name, not the full name. StackTrace and Source are null
            // for an exception that was never thrown and serialize as JSON null.
            var exceptionDict =
                new Dictionary<string, string>
                {
                    {"Type", ex.GetType().Name},
                    {"StackTrace", ex.StackTrace},
                    {"Message", ex.Message},
                    {"Source", ex.Source}
                };

            // Each inner exception is nested as a JSON string, not as an object, so every level of
            // nesting adds another layer of escaping.
            if (ex.InnerException != null)
                exceptionDict.Add("InnerException", ex.InnerException.CreateJsonFromException());

            // Dictionary keys come out in insertion order, for example
            // {"Type":"IOException","StackTrace":null,"Message":"...","Source":null}.
            return JsonConvert.SerializeObject(exceptionDict);
        }
        
        /// <summary>
        /// Alternative to Log
        /// </summary>
        private static void Log(this ILog logger, Level level, 
            string text, IDictionary<string, object> parameters,
            Exception exception)
        {
            try
            {
                // A null map leaves any earlier parameters in the call context as they were.
                if (parameters != null)
                {
                    // Parameters stay in the logical call context after this call and are never
                    // cleared here, so a later call with null parameters still carries the last
                    // map set on this flow.
                    System.Runtime.Remoting.Messaging.CallContext
                        .SetData(LoggerExtensionMethods.ParamLogParameters, parameters);
                }

                // The parameters must be stored before this call so that appenders run during it
                // can read them from the call context.
                Log(logger, level, text, exception);
            }
            catch (Exception ex)
            {
                // Any failure, including ArgumentOutOfRangeException for an unsupported level, is
                // reported at Error level with the original exception; the Error call here takes
                // no parameters map, so it uses the four-argument Log and cannot recurse into this
                // method.
                logger.Error(string.Format("Could not log {0} message ", text), ex);
            }
        }

    }

    /// <summary>
    /// A trace listener that writes messages using UDP sockets
    /// </summary>
    public class UdpTraceListener : TraceListener
    {
        private readonly Socket socket;

        /// <summary>
        /// Initializes UdpTraceListener with the socket specified
        /// </summary>
        /// <param name="socket">
        /// The UDP socked to be used to write log messages
        /// </param>
        public UdpTraceListener(Socket socket)
        {
            // The listener takes ownership of the socket and closes it in Close, so a
            // caller-supplied socket must not be shared.
            this.socket = socket;
        }

        /// <summary>
        /// Initializes UdpTraceListener and creates a socket to write log messages
        /// </summary>
        /// <param name="host">
        /// Host IP to write log messages to
        /// </param>
        /// <param name="port">
        /// Port number to write log messages to
        /// </param>
        public UdpTraceListener(IPAddress host, int port)
            : this(OpenUdpSocket(host, port))
        {
        }

        /// <summary>
        /// Initializes UdpTraceListener and creates a socket to write log messages
        /// </summary>
        /// <param name="host">
        /// Host name to write log messages to
        /// </param>
        /// <param name="port">
        /// Port number to write log messages to
        /// </param>
        public UdpTraceListener(string host, int port)
            : this(HostnameToIPAddress(host), port)
        {
        }

        /// <summary>
        /// Writes the specified message to the UDP socket
        /// </summary>
        /// <param name="message">The message to write. </param>
        public override void Write(string message)
        {
            // TraceListener sets NeedIndent after each line, so the indent is sent as its own
            // datagram before the message.
            if (NeedIndent)
                WriteIndent();
            // Each Write becomes a separate datagram, so a line built from several Write calls can
            // arrive split or out of order; a message too large for one datagram makes Send throw.
            socket.Send(Encoding.UTF8.GetBytes(message));
        }

        /// <summary>
        /// Returns the current local time in round-trip format
        /// </summary>
        protected virtual String GetTimestamp()
        {
            // Converting from UtcNow gives a Local-kind value, so the "o" format ends with the
            // local offset, for example 2020-01-02T03:04:05.0000000+01:00.
            DateTime dt = DateTime.UtcNow;
            dt = dt.ToLocalTime();
            return dt.ToString("o");
        }

        /// <summary>
        /// Writes the specified message to the UDP socket 
        /// followed by a line terminator. 
        /// </summary>
        /// <param name="message">The message to write. </param>
        public override void WriteLine(string message)
        {
            if (NeedIndent)
                WriteIndent();

            // The line terminator goes in the same datagram so that each WriteLine arrives as one
            // whole line.
            socket.Send(Encoding.UTF8.GetBytes(message + Environment.NewLine));
        }

        /// <summary>
        /// Closes the UDP socket
        /// </summary>
        public override void Close()
        {
            // The socket is closed before base.Close; Write or WriteLine after this throws
            // ObjectDisposedException.
            socket.Close();
            socket.Dispose();
            base.Close();
        }

        private static IPAddress HostnameToIPAddress(string hostname)
        {
            IPAddress ipaddress;
            // A literal address skips DNS entirely.
            if (IPAddress.TryParse(hostname, out ipaddress))
                return ipaddress;

            IPHostEntry hostEntry = Dns.GetHostEntry(hostname);
            // A name that resolves to nothing gets a plain Exception rather than a socket error.
            if (!hostEntry.AddressList.Any())
                throw new Exception(string.Format("No IP address corresponding to hostname {0} found.", hostname));
            
            // The first resolved address is used, IPv4 or IPv6; OpenUdpSocket opens a socket of its
            // family.
            return hostEntry.AddressList[0];
        }

        private static Socket OpenUdpSocket(IPAddress host, int port)
        {
            // The socket takes the address's family.
            var socket = new Socket(host.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            // Connect on a UDP socket sends no packet; it only fixes the default destination so
            // that Send needs no address. ICMP errors from an earlier datagram can surface as
            // exceptions from a later Send.
            try
            {
                socket.Connect(host, port);
            }
            catch
            {
                socket.Close();
                throw;
            }
            return socket;
        }

    }
}
