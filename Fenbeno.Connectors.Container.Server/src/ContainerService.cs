/*
 * Entry point that configures and runs the connector container as a Topshelf service. It sets
 * log4net global properties for log locations, then registers the zkOff and Parameter command-line
 * options, which set a test flag and Settings overrides. After ApplyCommandLine it reads Settings
 * for recovery, service account, ZooKeeper dependency and names, and binds ServerWrapper's
 * construction, start and stop to the host's lifecycle.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.Sockets;
using log4net;
using Thrift;
using Fenbeno.Connectors.Base;
using Fenbeno.Connectors.Container.Management;
using Thrift.Server;
using Thrift.Transport;
using log4net.Config;
using LanguageExt;
using System.IO;
using Prism.ETL.Shared;
using Topshelf;
using Topshelf.Log4Net;

namespace Fenbeno.Connectors.Container.Server
{
    public static class ContainerService
    {
        [LoaderOptimizationAttribute(LoaderOptimization.MultiDomainHost)]
        public static void Main()
        {
            int processId = Process.GetCurrentProcess().Id;

            log4net.GlobalContext.Properties["LogRoot"] = ServerContext.GetLogRootFolder();
            // The file name carries the process id, e.g. pattern "mon" and process 1234 give
            // "mon-[1234].log" in the monitoring folder.
            log4net.GlobalContext.Properties["MonitoringLog"] = $"{Path.Combine(Settings.MonitoringLogFolder, Settings.MonitoringLogFilePattern)}-[{processId}].log";
            HostFactory.Run(x =>
            {
                bool forTesting;
                string zkOff = null;

                // The raw text is kept here and only parsed after ApplyCommandLine has run.
                x.AddCommandLineDefinition("zkOff", f => { zkOff = f; });
                x.AddCommandLineDefinition("Parameter",
                    s =>
                    {
                        // An empty or blank Parameter value leaves Settings untouched.
                        if (string.IsNullOrWhiteSpace(s))
                        {
                            return;
                        }

                        // Expected format is name=value pairs separated by semicolons, e.g.
                        // "A=1;B=2" sets A and B.
                        var pairs = s.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);

                        foreach (var pair in pairs)
                        {
                            var nameValue = pair.Split(new[] {'='}, StringSplitOptions.RemoveEmptyEntries);
                            // A pair that does not split into exactly two parts, such as "A", "=1"
                            // or "A=1=2", stops the loop; pairs before it stay applied and the
                            // rest are skipped.
                            if (nameValue.Length != 2)
                            {
                                return;
                            }
                            Settings.SetValue(nameValue[0], nameValue[1]);
                            Console.WriteLine($@"{nameValue[0]} = {nameValue[1]}");
                        }
                    });

                // The handlers above run only here, so forTesting and the Settings reads below
                // must follow this call.
                x.ApplyCommandLine();
                // A missing value or anything other than true or false (any case) leaves
                // forTesting false.
                bool.TryParse(zkOff, out forTesting);

                if (Settings.Recover)
                {
                    // Topshelf restarts the service without delay twice, a third time when
                    // AlwaysRecover is set, only after a crash, and resets the failure count after
                    // one day.
                    x.EnableServiceRecovery(r =>
                    {
                        r.RestartService(0);
                        r.RestartService(0);
                        if (Settings.AlwaysRecover)
                        {
                            r.RestartService(0);
                        }
                        r.OnCrashOnly();
                        r.SetResetPeriod(1);
                    });
                }
                x.Service<ServerWrapper>(s =>
                {
                    // The test flag captured from the command line decides how ServerWrapper
                    // builds the server.
                    s.ConstructUsing(conf => ServerWrapper.CreateServer(forTesting));

                    var msg = forTesting ? "in test mode" : string.Empty;
                    var version = typeof(ContainerService).Assembly.GetName().Version.ToString();
                    s.BeforeStartingService(h => Console.WriteLine($"Starting the Connectors Container Server [version= {version}] {msg}.."));
                    s.WhenStarted(server => server.Start());

                    // Asks the service control manager for 50 more seconds before stopping.
                    s.BeforeStoppingService(hsc => hsc.RequestAdditionalTime(TimeSpan.FromSeconds(50)));
                    // Dispose is skipped when no server instance exists.
                    s.WhenStopped(server => server?.Dispose());
                    s.AfterStoppingService(h => Console.WriteLine("Server stopped..."));
                });

                if (Settings.RunAsWinService)
                {
                    // RunAsWinService selects the LocalSystem account; otherwise the service runs
                    // as LocalService.
                    x.RunAsLocalSystem();
                }
                else
                {
                    x.RunAsLocalService();
                }

                if (Settings.DependsOnZookeeperService)
                {
                    // Makes the named ZooKeeper service a Windows service dependency.
                    x.DependsOn(Settings.ZookeeperServiceName);
                }
                // The true flag makes log4net watch its config file for changes.
                x.UseLog4Net("log4net.config", true);
                x.SetDescription(Settings.ServiceDescription);
                x.SetDisplayName(Settings.ServiceDisplayName);
                x.SetServiceName(Settings.ServiceName);
            });
        }
    }
}
