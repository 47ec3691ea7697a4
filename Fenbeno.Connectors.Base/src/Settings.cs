/*
 * Holds the connector container's process-wide settings in one name-to-object dictionary. The
 * dictionary starts from built-in defaults, and configuration groups read from
 * ServerContext.Current then overwrite them. It lives in a single ContainerSettings instance
 * created when Settings is first used, so that first use also reads configuration. At run time
 * values change through SetValue, which keeps the type of an existing typed value, or through
 * ContainerSettings' dynamic members. Each static property reads its key through a dynamic member
 * lookup and passes non-string results through Transform, so a key may hold its typed default or
 * flat text from configuration.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Fenbeno.Connectors.Base
{
    public static class Settings
    {
        /// <summary>
        /// Logger named after the class's short name; only LogSettings writes to it.
        /// </summary>
        private static ILog log = LogManager.GetLogger(typeof(Settings).Name);

        /// <summary>
        /// Built during static initialization, so an exception thrown by the ContainerSettings
        /// constructor, for example from ServerContext, surfaces as a TypeInitializationException
        /// on the first and every later use of Settings.
        /// </summary>
        private static readonly ContainerSettings instance = new ContainerSettings();

        /// <summary>
        /// Stores text under paramName, converting it to the type of the value already there when
        /// that type is primitive or an enum; otherwise the raw string replaces the old value or
        /// creates a new key. Example: Port holds int 9090, so SetValue("Port", "8080") stores int
        /// 8080, while SetValue("Address", "host1") stores the string, because string is not
        /// primitive.
        /// </summary>
        public static void SetValue(string paramName, string value)
        {
            // A missing key and a key holding null both fall through to the plain string store
            // below.
            if (instance.dictionary.TryGetValue(paramName, out object settingValue))
            {
                // Existing setting entry with non-null value
                if (settingValue != null)
                {
                    Type valueType = settingValue.GetType();
                    // Primitive covers the int, double and bool defaults; text that cannot be
                    // converted makes Convert.ChangeType throw before the assignment, so the entry
                    // keeps its old value.
                    if (valueType.IsPrimitive)
                    {
                        instance.dictionary[paramName] = Convert.ChangeType(value, valueType);
                        return;
                    }
                    else if (valueType.IsEnum)
                    {
                        // Enum defaults such as Transport or CertificateStoreLocation are parsed
                        // ignoring case, so "pipes" matches Pipes; an unknown name throws and
                        // leaves the previous value in place.
                        instance.dictionary[paramName] = Enum.Parse(valueType, value, true);
                        return;
                    }
                }
            }

            // New setting entry
            instance.dictionary[paramName] = value;
        }

        /// <summary>
        /// Dynamic view over the settings dictionary: member reads and writes on a dynamic
        /// reference go to the dictionary key with the same name, which is how every static
        /// property of Settings fetches its value.
        /// </summary>
        public class ContainerSettings : DynamicObject
        {
            /// <summary>
            /// The number of keys in the dictionary.
            /// </summary>
            public int Count
            {
                // Counts every key, defaults and configuration keys alike.
                get { return dictionary.Count; }
            }

            /// <summary>
            /// Uses the default case-sensitive comparer, so a configuration key that differs from a
            /// default only in case adds a second entry instead of replacing the default.
            /// </summary>
            internal readonly Dictionary<string, object> dictionary = new Dictionary<string, object>();

            /// <summary>
            /// This method is called when a property value is retrieved.
            /// </summary>
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                var name = binder.Name;

                // Returning false for an unknown name makes the dynamic binder throw, so a static
                // property whose key is absent throws instead of falling back; ServerUri,
                // ServerHttpsUri and HttpsEnabled have no built-in default in the constructor.
                return dictionary.TryGetValue(name, out result);
            }

            /// <summary>
            /// This method is called when a property value is assigned.
            /// </summary>
            public override bool TrySetMember(SetMemberBinder binder, object value)
            {
                // Stores the assigned object as is, without SetValue's conversion, so it can
                // change a key's type; it always reports success and can add new keys.
                dictionary[binder.Name] = value;
                return true;
            }

            /// <summary>Information about this set of settings, including keys and values.</summary>
            internal IDictionary<string, object> Dictionary {
                get {
                    // Wraps the live dictionary instead of copying it, so readers see later
                    // changes but cannot modify entries through this view.
                    return new ReadOnlyDictionary<string, object>(dictionary);
                }
            }

            /// <summary>
            /// Fills the defaults first and then copies each configuration group over them, so a
            /// key present in a group replaces the default of the same name. Groups are applied in
            /// the order written, so a key that appears in both Server and Mongodb ends with the
            /// Mongodb value.
            /// </summary>
            internal ContainerSettings()
            {
                // well-known settings

                dictionary["SessionTimeout"] = 30d;
                //
                // number of buffers to use
                // each buffer used for storing response\param schemas
                //
                dictionary["MaxBufferSize"] = 4;

                //
                // number of rowts to produce in first last step
                // responsible for producing first N rows for PrismWeb to produce a preview
                //
                dictionary["MaxPreviewDataSize"] = 1000;

                //
                // number of buffers to use for proxy calls
                // responsible for allocating buffers for proxy calls
                //
                dictionary["MaxProxyBufferSize"] = 2;

                //
                // period in seconds to throw out unused connectors from cache
                // i.e. 20 means that every 20 seconds container will free stale connectors
                //
                dictionary["GCPeriod"] = 20;

                // 
                // update block management strategy (plain/logged/etc)
                //
                dictionary["DataBlockManagement"] = ServerDataBlockManagement.Plain;

                //
                // folder where the Container will look for connectors
                //
                dictionary["ConnectorsFolder"] = @"Connectors";

                //
                // whether to include subolders in ConnectorsFolder scanning
                //
                dictionary["ScanSubFolders"] = false;

                //
                // connector resource location root folder
                //
                dictionary["ResourceRootFolder"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Fenbeno\PrismServer\LocalRepository2.0\Resources");

                //
                // log4net monitoring log folder
                //
                dictionary["MonitoringLogFolder"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Fenbeno\Monitoring\LOGS");

                //
                // log4net monitoring log file pattern
                //
                dictionary["MonitoringLogFilePattern"] = @"CLRContainer";


                //
                // Named pipe name for inproc communication
                //
                dictionary["PipeName"] = @"thriftServer";

                //
                // Transport type
                //
                dictionary["Transport"] = ServerTransport.Tcp;

                //
                // Protocol type
                //
                dictionary["Protocol"] = ServerProtocol.Binary;

                //
                // Binary serialization ( Thrift/Protobuf) for Binary Protocol
                //
                dictionary["BinarySerialization"] = ServerBinarySerialization.Protobuf;

                //
                // TCP transport: Host name or IP
                //
                dictionary["Address"] = @"localhost";

                //
                // TCP transport: Port
                //
                dictionary["Port"] = 9090;

                //
                // Management transport type
                //
                dictionary["ManagementTransport"] = ServerTransport.Pipes;

                //
                // Management pipe name
                //
                dictionary["ManagementPipeName"] = @"$!connectors!";

                //
                // Management port
                //
                dictionary["ManagementPort"] = 9088;

                //
                // Filename for certificate for secured remote access
                // Certificate directory is taken from %COMMONPROGRAMFILES%\Fenbeno\Certificates folder
                //
                dictionary["CertificateFileName"] = @"Prism.ETL.Shared.dlr";

                //
                //
                // Password to open the certicate
                //
                dictionary["CertificatePassword"] = @"<certificate-password>";

                //
                //
                // Certificate thumbprint for secured remote access
                //
                dictionary["CertificateThumbprint"] = string.Empty;

                //
                // Certificate store location: CurrentUser or LocalMachine (default)
                //
                dictionary["CertificateStoreLocation"] = StoreLocation.LocalMachine;

                //
                // Whether to run as Win service
                //
                dictionary["RunAsWinService"] = false;

                //
                // Win service name: applies only when running as service
                //
                dictionary["ServiceName"] = @"Fenbeno.Connectors.Container.Service";

                //
                // Win service description: applies only when running as service
                //
                dictionary["ServiceDescription"] = @"Connectors Container Service";

                //
                // Win service displayname: applies only when running as service
                //
                dictionary["ServiceDisplayName"] = @"Connectors Container Service";

                //
                // Zookeeper service name
                //
                dictionary["ZookeeperServiceName"] = @"Zookeeper";

                //
                // Whether Containe Service depends on Zookkeper Service
                //
                dictionary["DependsOnZookeeperService"] = false;

                //
                // Whether to recover nodes (Plugins, servers etc) on startup 
                //
                dictionary["Recover"] = true;

                //
                // Whether to recover nodes on starup forcibly even if node ath root is missing
                //
                dictionary["AlwaysRecover"] = false;



                //
                // ZooKeeper root path
                //
                dictionary["ZkPath"] = @"/connectors";

                //
                // ZooKeeper connection string
                //
                dictionary["ZkConnectionString"] = @"localhost:2181";



                //
                // Whether to log udp events
                //
                dictionary["LogUdpTrace"] = false;

                //
                // Udp host (syslog server address)
                //
                dictionary["UdpRemoteHost"] = @"localhost";

                //
                // Udp port (usually 514)
                //
                dictionary["UdpPort"] = 514;

                //
                // Step to generate a log event every N row
                // Where LogEvent contains LogStep as a row of the data in the payload
                //
                dictionary["LogStep"] = 10;

                //
                // MongoDB + ODBC settings
                // 
                dictionary["MongodbConnectionString"] = @"mongodb://localhost";

                // Read by MongodbPort, MongodbDsn and MongodbOdbcDriver; like every default here,
                // each is replaced by a same-named key from any configuration group below.
                dictionary["MongodbPort"] = 27077;

                dictionary["MongodbDsn"] = @"Fenbeno MongoDB ODBC DSN";

                dictionary["MongodbOdbcDriver"] = @"Fenbeno MongoDB ODBC Driver";


                // mists settings

                var serverItems = ServerContext.Current.GetConfigParameters(ServerContext.AppGroup.Server);
                // A null or empty group is skipped; the count check only avoids an empty loop.
                if (serverItems != null && serverItems.Count > 0)
                {
                    foreach (var key in serverItems.Keys)
                    {
                        // Indexer assignment adds or overwrites, so a key repeated across defaults
                        // and groups never throws here.
                        dictionary[key] = serverItems[key];
                    }
                }
                // The Thrift group is applied after Server, so its keys override both the defaults
                // and Server values.
                var thriftItems = ServerContext.Current.GetConfigParameters(ServerContext.AppGroup.Thrift);
                if (thriftItems != null && thriftItems.Count > 0)
                {
                    foreach (var key in thriftItems.Keys)
                    {
                        dictionary[key] = thriftItems[key];
                    }
                }
                // This group can replace the certificate keys; a store location given as text is
                // converted later by Transform when CertificateStoreLocation is read.
                var certItems = ServerContext.Current.GetConfigParameters(ServerContext.AppGroup.Certificate);
                if (certItems != null && certItems.Count > 0)
                {
                    foreach (var key in certItems.Keys)
                    {
                        dictionary[key] = certItems[key];
                    }
                }
                var serviceItems = ServerContext.Current.GetConfigParameters(ServerContext.AppGroup.Service);
                if (serviceItems != null && serviceItems.Count > 0)
                {
                    foreach (var key in serviceItems.Keys)
                    {
                        dictionary[key] = serviceItems[key];
                    }
                }
                // Zk keys such as ZkPath and ZkConnectionString are replaced here unless a later
                // group carries the same name.
                var zkItems = ServerContext.Current.GetConfigParameters(ServerContext.AppGroup.Zk);
                if (zkItems != null && zkItems.Count > 0)
                {
                    foreach (var key in zkItems.Keys)
                    {
                        dictionary[key] = zkItems[key];
                    }
                }
                var connectorItems = ServerContext.Current.GetConfigParameters(ServerContext.AppGroup.Connector);
                if (connectorItems != null && connectorItems.Count > 0)
                {
                    foreach (var key in connectorItems.Keys)
                    {
                        dictionary[key] = connectorItems[key];
                    }
                }
                var loggerItems = ServerContext.Current.GetConfigParameters(ServerContext.AppGroup.Logger);
                if (loggerItems != null && loggerItems.Count > 0)
                {
                    foreach (var key in loggerItems.Keys)
                    {
                        dictionary[key] = loggerItems[key];
                    }
                }
                var httpserverItems = ServerContext.Current.GetConfigParameters(ServerContext.AppGroup.HttpServer);
                if (httpserverItems != null && httpserverItems.Count > 0)
                {
                    foreach (var key in httpserverItems.Keys)
                    {
                        dictionary[key] = httpserverItems[key];
                    }
                }
                // The Mongodb group is applied last, so its values win over every earlier source.
                var mongodbItems = ServerContext.Current.GetConfigParameters(ServerContext.AppGroup.Mongodb);
                if (mongodbItems != null && mongodbItems.Count > 0)
                {
                    foreach (var key in mongodbItems.Keys)
                    {
                        dictionary[key] = mongodbItems[key];
                    }
                }
            }
        }

        /// <summary> Dump settings to the log , Debug level </summary>
        public static void LogSettings()
        {
            // Values are formatted with their own ToString, so enums print by member name and
            // doubles in the current culture.
            log.Debug("Server settings :");
            foreach (KeyValuePair<string, object> p in instance.Dictionary)
            {
                // CertificateFileName and CertificatePassword are left out of the log; every other
                // key is written, including CertificateThumbprint and any key added by
                // configuration.
                if (p.Key != "CertificateFileName" && p.Key!="CertificatePassword")
                    log.Debug($"{p.Key} = {p.Value}");
            }
        }

        /// <summary>Hidden method use to transform flat string values into CLR type values</summary>
        private static T Transform<T>(object s) where T : struct
        {
            // An enum target given text is parsed by name, ignoring case; everything else goes
            // through Convert.ChangeType. Only InvalidCastException becomes default(T):
            // Transform<int>(null) returns 0 because Convert.ChangeType rejects null for a value
            // type, while Transform<int>("abc") lets a FormatException reach the caller.
            try
            {
                Type goal = typeof(T);
                string text = s as string;
                if (text != null && goal.IsEnum)
                    return (T)Enum.Parse(goal, text, ignoreCase: true);

                return (T)Convert.ChangeType(s, goal);
            }
            catch (InvalidCastException)
            {
                return default(T);
            }
        }

        /// <summary>
        /// Accepts either the stored enum default or a member name as text, in any case.
        /// </summary>
        public static ServerTransport Transport { get { return Transform<ServerTransport>(((dynamic)instance).Transport); } } 

        public static ServerProtocol Protocol { get { return Transform<ServerProtocol>(((dynamic)instance).Protocol); } } 

        /// <summary>
        /// String properties rely on the dynamic conversion to string, so a non-string object
        /// stored under the key, for example through TrySetMember, makes the conversion throw at
        /// run time.
        /// </summary>
        public static string PipeName { get { return ((dynamic)instance).PipeName; } }

        public static string Address { get { return ((dynamic)instance).Address; } }

        /// <summary>
        /// Accepts the int default or numeric text; a null value yields 0 through Transform.
        /// </summary>
        public static int Port { get { return Transform<int>(((dynamic)instance).Port); } }

        public static ServerBinarySerialization BinarySerialization { get { return Transform<ServerBinarySerialization>(((dynamic)instance).BinarySerialization); } }

        public static ServerTransport ManagementTransport { get { return Transform<ServerTransport>(((dynamic)instance).ManagementTransport); } }

        public static string ManagementPipeName { get { return ((dynamic)instance).ManagementPipeName; } }

        public static int ManagementPort { get { return Transform<int>(((dynamic)instance).ManagementPort); } }

        /// <summary>
        /// The key is readable here even though LogSettings never prints it.
        /// </summary>
        public static string CertificateFileName { get { return ((dynamic)instance).CertificateFileName; } }

        public static string CertificatePassword { get { return ((dynamic)instance).CertificatePassword; } }

        public static string CertificateThumbprint { get { return ((dynamic)instance).CertificateThumbprint; } }

        /// <summary>
        /// Store location names parse ignoring case, so "currentuser" gives CurrentUser.
        /// </summary>
        public static StoreLocation CertificateStoreLocation { get { return Transform<StoreLocation>(((dynamic)instance).CertificateStoreLocation); } }

        public static ServerDataBlockManagement DataBlockManagement { get { return Transform<ServerDataBlockManagement>(((dynamic)instance).DataBlockManagement); } }

        /// <summary>
        /// The default is a double, and Transform&lt;double&gt; also converts an integer or numeric
        /// text from configuration, for example "45" to 45.0.
        /// </summary>
        public static double SessionTimeout { get { return Transform<double>(((dynamic)instance).SessionTimeout); } } //30 sec

        public static int MaxBufferSize { get { return Transform<int>(((dynamic)instance).MaxBufferSize); } }

        public static int MaxProxyBufferSize { get { return Transform<int>(((dynamic)instance).MaxProxyBufferSize); } }

        public static int MaxPreviewDataSize { get { return Transform<int>(((dynamic)instance).MaxPreviewDataSize); } }

        public static int GCPeriod { get { return Transform<int>(((dynamic)instance).GCPeriod); } }

        public static string ConnectorsFolder { get { return ((dynamic)instance).ConnectorsFolder; } }

        /// <summary>
        /// Convert.ChangeType accepts "True" or "false" in any case; text such as "1" or "yes"
        /// throws FormatException out of the property.
        /// </summary>
        public static bool ScanSubFolders { get { return Transform<bool>(((dynamic)instance).ScanSubFolders); } } 
        
        public static string ResourceRootFolder { get { return ((dynamic)instance).ResourceRootFolder; } }

        public static string MonitoringLogFolder { get { return ((dynamic)instance).MonitoringLogFolder; } }

        public static string MonitoringLogFilePattern { get { return ((dynamic)instance).MonitoringLogFilePattern; } }


        public static string ZkPath { get { return ((dynamic)instance).ZkPath; } }

        public static string ZkConnectionString { get { return ((dynamic)instance).ZkConnectionString; } }

        /// <summary>
        /// Follows the same bool rules as ScanSubFolders, defaulting to false.
        /// </summary>
        public static bool RunAsWinService { get { return Transform<bool>(((dynamic)instance).RunAsWinService); } }

        public static string ServiceName { get { return ((dynamic)instance).ServiceName; } }

        public static string ServiceDescription { get { return ((dynamic)instance).ServiceDescription; } }

        public static string ServiceDisplayName { get { return ((dynamic)instance).ServiceDisplayName; } }

        public static string ZookeeperServiceName { get { return ((dynamic)instance).ZookeeperServiceName; } }

        public static bool DependsOnZookeeperService { get { return Transform<bool>(((dynamic)instance).DependsOnZookeeperService); } }
       
        /// <summary>
        /// Defaults to true; configuration text must spell a bool as above.
        /// </summary>
        public static bool Recover { get { return Transform<bool>(((dynamic)instance).Recover); } }

        public static bool AlwaysRecover { get { return Transform<bool>(((dynamic)instance).AlwaysRecover); } }

        public static bool LogUdpTrace { get { return Transform<bool>(((dynamic)instance).LogUdpTrace); } }

        public static string UdpRemoteHost { get { return ((dynamic)instance).UdpRemoteHost; } }

        /// <summary>
        /// Defaults to 514; a replacement must be int-convertible through Transform.
        /// </summary>
        public static int UdpPort { get { return Transform<int>(((dynamic)instance).UdpPort); } }

        /// <summary>
        /// Defaults to 10; numeric text from configuration is converted through Transform.
        /// </summary>
        public static int LogStep { get { return Transform<int>(((dynamic)instance).LogStep); } }

        public static Uri ServerUri {
            get
            {
                // The stored value is cast to string, so the key must hold text or null.
                string uri = (string)((dynamic)instance).ServerUri;
                // Null, empty or whitespace falls back to the local default below; any other text
                // must be an absolute URI or the Uri constructor throws UriFormatException.
                if (string.IsNullOrWhiteSpace(uri))
                {
                    uri = "http://localhost:7077";
                }
                return new Uri(uri);
            }
        }

        public static Uri ServerHttpsUri
        {
            get
            {
                // Uses the same cast, fallback text and Uri parsing as ServerUri.
                string uri = (string)((dynamic)instance).ServerHttpsUri;
                if (string.IsNullOrWhiteSpace(uri))
                {
                    uri = "http://localhost:7077";
                }
                return new Uri(uri);
            }
        }

        public static bool HttpsEnabled
        {
            get
            {
                // Only text that bool.TryParse reads as true, in any case and with surrounding
                // whitespace ignored, gives true; "false", "yes" or blank text give false, because
                // output stays false when parsing fails.
                string flag = (string)((dynamic)instance).HttpsEnabled;
                if (string.IsNullOrWhiteSpace(flag))
                {
                    return false;
                }
                else
                {
                    bool output;
                    // The non-short-circuit & evaluates both sides, so output is always assigned
                    // before it is read.
                    return (bool.TryParse(flag, out output) & output);
                }
            }
        }

        public static string MongodbConnectionString { get { return ((dynamic)instance).MongodbConnectionString; } }

        /// <summary>
        /// The default is the int 27077; a Mongodb group value must be int-convertible.
        /// </summary>
        public static int MongodbPort { get { return Transform<int>(((dynamic)instance).MongodbPort); } }

        /// <summary>
        /// Returns the DSN text as stored; no conversion is applied.
        /// </summary>
        public static string MongodbDsn { get { return ((dynamic)instance).MongodbDsn; } }

        public static string MongodbOdbcDriver { get { return ((dynamic)instance).MongodbOdbcDriver; } }
    }
}
