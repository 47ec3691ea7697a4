// Stands in for Topshelf, the Windows service host: runs the one configured service in the console, applies the
// command-line definitions (-name:value or -name value), and stops the service on Ctrl+C or SIGTERM.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace Topshelf
{
    /// <summary>
    /// Run hands the configure callback a HostConfigurator holding the arguments after the program
    /// name. The callback's Service call leaves a closure that Run then invokes; with no Service
    /// call, the result is ServiceNotConfigured. Verbs such as install or start, which Topshelf
    /// acts on, are only reported by ApplyCommandLine.
    /// </summary>
    public enum TopshelfExitCode
    {
        Ok = 0,
        ServiceNotConfigured = 1,
        StartServiceFailed = 2,
        StopServiceFailed = 3
    }

    public static class HostFactory
    {
        public static TopshelfExitCode Run(Action<HostConfigurator> configure)
        {
            // A service runs from its own folder, whatever folder it was started from.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var configurator = new HostConfigurator(Environment.GetCommandLineArgs().Skip(1).ToArray());
            // Topshelf applies the command line itself after this callback returns; here,
            // definitions take effect only if the callback calls ApplyCommandLine.
            configure(configurator);
            return configurator.Run();
        }
    }

    public class HostSettings
    {
        /// <summary>
        /// This stays null unless SetServiceName is called, whereas Topshelf defaults the name from
        /// the namespace of the type that declares the configure callback.
        /// </summary>
        public string ServiceName { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
    }

    /// <summary>
    /// What the start and stop callbacks get; in the console there is no service controller to ask for more time.
    /// </summary>
    public class HostControl
    {
        internal HostControl(HostSettings settings)
        {
            Settings = settings;
        }

        public HostSettings Settings { get; }

        public void RequestAdditionalTime(TimeSpan timeRemaining)
        {
        }
    }

    public class HostConfigurator
    {
        private readonly string[] arguments;
        private readonly Dictionary<string, Action<string>> definitions = new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly HostSettings settings = new HostSettings();
        private Func<TopshelfExitCode> runService;

        internal HostConfigurator(string[] arguments)
        {
            this.arguments = arguments;
        }

        public void AddCommandLineDefinition(string name, Action<string> action)
        {
            definitions[name] = action;
        }

        /// <summary>
        /// Hands each -name:value (or -name value) argument to the definition of that name; other arguments are
        /// reported and left alone.
        /// </summary>
        public void ApplyCommandLine()
        {
            for (var i = 0; i < arguments.Length; i++)
            {
                var argument = arguments[i];
                if (!argument.StartsWith("-"))
                {
                    Console.Error.WriteLine($"Argument '{argument}' ignored: the service runs in the console.");
                    continue;
                }

                var nameValue = argument.TrimStart('-').Split(new[] {':'}, 2);
                var value = nameValue.Length == 2 ? nameValue[1] : string.Empty;
                if (nameValue.Length == 1 && i + 1 < arguments.Length && !arguments[i + 1].StartsWith("-"))
                {
                    value = arguments[++i];
                }

                if (definitions.TryGetValue(nameValue[0], out var action))
                {
                    action(value);
                }
                else
                {
                    Console.Error.WriteLine($"Unknown command-line definition '{nameValue[0]}' ignored.");
                }
            }
        }

        /// <summary>
        /// Recovery is what the Windows service controller does after a crash; in the console nothing restarts.
        /// </summary>
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure)
        {
            configure(new ServiceRecoveryConfigurator());
        }

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            runService = () => service.Run(settings);
        }

        // The account and the dependencies apply to an installed Windows service only.
        public void RunAsLocalSystem()
        {
        }

        public void RunAsLocalService()
        {
        }

        public void DependsOn(string serviceName)
        {
        }

        public void SetDescription(string description)
        {
            settings.Description = description;
        }

        public void SetDisplayName(string name)
        {
            settings.DisplayName = name;
        }

        public void SetServiceName(string name)
        {
            settings.ServiceName = name;
        }

        internal TopshelfExitCode Run()
        {
            return runService?.Invoke() ?? TopshelfExitCode.ServiceNotConfigured;
        }
    }

    public class ServiceRecoveryConfigurator
    {
        public void RestartService(int delayInMinutes)
        {
        }

        public void OnCrashOnly()
        {
        }

        public void SetResetPeriod(int days)
        {
        }
    }

    public class ServiceConfigurator<T> where T : class
    {
        private Func<HostSettings, T> factory;
        private Action<T> started;
        private Action<T> stopped;
        private Action<HostControl> beforeStarting;
        private Action<HostControl> beforeStopping;
        private Action<HostControl> afterStopping;

        public void ConstructUsing(Func<HostSettings, T> serviceFactory) => factory = serviceFactory;
        public void WhenStarted(Action<T> start) => started = start;
        public void WhenStopped(Action<T> stop) => stopped = stop;
        public void BeforeStartingService(Action<HostControl> callback) => beforeStarting = callback;
        public void BeforeStoppingService(Action<HostControl> callback) => beforeStopping = callback;
        public void AfterStoppingService(Action<HostControl> callback) => afterStopping = callback;

        /// <summary>
        /// Builds and starts the service, waits for Ctrl+C or SIGTERM, then stops it.
        /// </summary>
        internal TopshelfExitCode Run(HostSettings settings)
        {
            var control = new HostControl(settings);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, args) =>
            {
                args.Cancel = true;
                stop.Set();
            };
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                new Thread(() =>
                {
                    using (var signal = new UnixSignal(Signum.SIGTERM))
                    {
                        signal.WaitOne();
                        stop.Set();
                    }
                }) {IsBackground = true}.Start();
            }

            T service;
            try
            {
                service = factory(settings);
                beforeStarting?.Invoke(control);
                started?.Invoke(service);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"The service could not start: {ex}");
                return TopshelfExitCode.StartServiceFailed;
            }

            stop.WaitOne();
            try
            {
                beforeStopping?.Invoke(control);
                stopped?.Invoke(service);
                afterStopping?.Invoke(control);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"The service did not stop cleanly: {ex}");
                return TopshelfExitCode.StopServiceFailed;
            }
            return TopshelfExitCode.Ok;
        }
    }
}
