/*
 * Command-line client that sends one management request to a Thrift ConnectorService and returns 0
 * on success or 1 on any failure. Main parses Options and loads transport settings from app config
 * into static fields. It then runs one operation through ExecuteClient, which opens the configured
 * transport, wraps it in a framed binary protocol, runs the callback on a client and closes the
 * transport in a finally block. ReadConfigParameters must run before ExecuteClient, because those
 * fields decide where the client connects.
 */
using System;
using System.Configuration;
using System.IO;
using CommandLine;
using Fenbeno.Connectors.Container.Management;
using Thrift.Protocol;
using Thrift.Transport;

namespace Fenbeno.Connectors.Container.UpdateConnectors
{
    class Program
    {
        /// <summary>
        /// Set by ReadConfigParameters from the "Jvm." or "Clr." settings; they hold defaults until
        /// then.
        /// </summary>
        private static ServerTransport serverTransport;
        private static int port;
        private static string pipe;
        private static string address;
        private const string defaultPipeName = "$!connectors!";

        static int Main(string[] args)
        {
            var error = 0;
            // The callbacks write to error; it stays 0 only when a chosen operation succeeds.
            Parser.Default.ParseArguments<Options>(args)
                .WithParsed(options =>
                {
                    ReadConfigParameters(options.Jvm);
                    // Checks run in a fixed order (add, update, remove, list, sync, close), and
                    // only the first non-empty option is executed; the rest are ignored.
                    if (!string.IsNullOrWhiteSpace(options.AddDescriptor))
                    {
                        var fi = new FileInfo(options.AddDescriptor);
                        // Needs an existing file with a .json extension in any letter case;
                        // otherwise the not-found message is printed, e.g. for data.txt even if it
                        // exists.
                        if (fi.Exists && ".json".Equals(fi.Extension, StringComparison.OrdinalIgnoreCase))
                        {
                            error = ExecuteClient(client => client.Add(fi.FullName));
                            return;
                        }

                        Console.WriteLine($"File {options.AddDescriptor} was not found");
                        error = 1;
                        return;
                    }
                    if (!string.IsNullOrWhiteSpace(options.UpdateDescriptor))
                    {
                        var fi = new FileInfo(options.UpdateDescriptor);
                        if (fi.Exists && ".json".Equals(fi.Extension, StringComparison.OrdinalIgnoreCase))
                        {
                            error = ExecuteClient(client => client.Update(fi.FullName));
                            return;
                        }
                        Console.WriteLine($"File {options.UpdateDescriptor} was not found");
                        error = 1;
                        return;
                    }
                    if (!string.IsNullOrWhiteSpace(options.Provider))
                    {
                        error = ExecuteClient(client => client.Remove(options.Provider));
                        return;
                    }
                    if (options.List)
                    {
                        error = ExecuteClient(client =>
                        {
                            var res = client.List();
                            foreach (var conn in res)
                            {
                                Console.WriteLine($"Provider=[{conn.Provider}], " +
                                                  $"Version=[{conn.Version}], " +
                                                  $"FileName=[{conn.AssemblyFileName}], " +
                                                  $"Folder=[{conn.Folder}] ");
                            }
                        });
                        return;
                    }
                    if (options.Sync)
                    {
                        error = ExecuteClient(client => client.Sync());
                        return;
                    }
                    if (!string.IsNullOrWhiteSpace(options.Close))
                    {
                        error = ExecuteClient(client => client.Close(options.Close));
                        return;
                    }
                    // When no operation is given (for example only -j), the exit code is 1 and no
                    // connection is made.
                    error = 1;
                }).WithNotParsed(errors => { error = 1; });
            return error;
        }

        private static int ExecuteClient(Action<ConnectorService.Client> command)
        {
            var exitCode = 0;
            TTransport transport;
            // The transport is built before the try block, so exceptions thrown while building it,
            // such as from new Uri when address is not an absolute URI, are not caught below.
            switch (serverTransport)
            {
                case ServerTransport.Tcp:
                    transport = new TSocket(address, port);
                    break;
                case ServerTransport.Pipes:
                    transport = new TNamedPipeClientTransport(pipe);
                    break;
                case ServerTransport.Http:
                    transport = new THttpClient(new Uri(address));
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // Uses framed binary protocol; the server must use the same framing and protocol to
            // decode the calls.
            TProtocol protocol = new TBinaryProtocol(new TFramedTransport(transport));


            try
            {
                transport.Open();
                var client = new ConnectorService.Client(protocol);
                command(client);
            }
            catch (AddConnectorException ex)
            {
                // Service-declared exceptions carry their reason in Why; each one sets exit code 1
                // and prints that reason.
                exitCode = 1;
                Console.WriteLine($"{ex.Why}");
            }
            catch (UpdateConnectorException ex)
            {
                exitCode = 1;
                Console.WriteLine($"{ex.Why}");
            }
            catch (RemoveConnectorException ex)
            {
                exitCode = 1;
                Console.WriteLine($"{ex.Why}");
            }
            catch (SyncException ex)
            {
                exitCode = 1;
                Console.WriteLine($"{ex.Why}");
            }
            catch (Exception ex)
            {
                // Any other failure, including a connection error from Open, is reported by its
                // message.
                exitCode = 1;
                Console.WriteLine($"{ex.Message}");
            }
            finally
            {
                transport.Close();
            }
            return exitCode;
        }

        private static void ReadConfigParameters(bool useJvm)
        {
            var entry = useJvm ? "Jvm." : "Clr.";
            // Keys are the prefix plus a name, e.g. Clr.Transport. Enum.TryParse is case-sensitive
            // here, so "tcp" fails and falls back to Tcp, while a numeric string such as "1"
            // parses as Http.
            if (!Enum.TryParse(ConfigurationManager.AppSettings[entry + "Transport"], out serverTransport))
            {
                serverTransport = ServerTransport.Tcp;
            }
            // A missing or non-numeric port becomes 0.
            if (!int.TryParse(ConfigurationManager.AppSettings[entry + "Port"], out port))
            {
                port = 0;
            }
            // The ?? defaults apply only when the key is absent; an empty value is kept as it is.
            pipe = ConfigurationManager.AppSettings[entry + "PipeName"] ?? defaultPipeName;
            address = ConfigurationManager.AppSettings[entry + "Address"] ?? "localhost";
        }
    }
}
