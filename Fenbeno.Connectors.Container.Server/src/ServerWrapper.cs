/*
 * Hosts the container service: it builds a data connector factory, starts Thrift servers on top of
 * it and shuts everything down in a fixed order. The factory gets two callbacks, one that stores
 * and starts the HTTP host it is handed and one that stores and starts the mongod wrapper it is
 * handed, so both are owned here and disposed here. Start initialises the factory from the
 * ZooKeeper settings, starts the file-system watcher and runs the main and management Thrift
 * servers on separate background tasks. Dispose stops the servers and transports first and
 * disposes the factory last, even if an earlier step throws.
 */
using System;
using log4net;
using Prism.ETL.Shared;
using Fenbeno.Connectors.Base;
using Thrift.Transport;
using Thrift.Server;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using System.Reflection;
using Nancy.Hosting.Self;
using System.Runtime;

namespace Fenbeno.Connectors.Container.Server
{
	/// <summary>
	/// Derives from MarshalByRefObject so that callers in another application domain use it by
	/// reference rather than by copy.
	/// </summary>
	public class ServerWrapper : MarshalByRefObject, IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ServerWrapper).FullName);

		private readonly Timer timer;

		private TServerTransport serverTransport;
		private TServer server;

		private TServerTransport managementServerTransport;
		private TServer managementServer;

		private readonly Tracing.EtwEventListener etwListener;
		private NancyHost host;

		private MongodbWrapper mongoProcess;
		private DataConnectorFactoryBase factory;
		private readonly FsWatcher fsWatcher;

		/// <summary>
		/// Private; CreateServer is the way to build an instance.
		/// </summary>
		private ServerWrapper(bool forTesting)
		{
			var connectorsFolder = Path.Combine(ServerContext.Current.RootFolder, Settings.ConnectorsFolder);
			log.Debug($"ServerWrapper constructor , connector folder = {connectorsFolder}");
			Tracing.EtwSettings.AppRoot = ServerContext.Current.RootFolder;

			etwListener = new Tracing.EtwEventListener();

			// Forces a full collection every GCPeriod minutes, with the first run one period after
			// construction.
			timer = new Timer(state =>
			{
				log.Info("Running GC ...");
				// mark as compactable
				GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;

				GC.Collect();
			}, null,
			TimeSpan.FromMinutes(Settings.GCPeriod),
			TimeSpan.FromMinutes(Settings.GCPeriod));



			factory = new AppDomainConnector.AppDomainDataConnectorFactory(forTesting, nancyHost =>
			{
				host = nancyHost;

				// The host is started on a background task; a failure is written to the console
				// and logged but not passed back to the factory.
				Task.Factory.StartNew(() =>
				{
					try
					{
						string message = $"Starting Http server on {Settings.ServerUri}{(Settings.HttpsEnabled ? $" ; {Settings.ServerHttpsUri.AbsoluteUri}" : string.Empty)}";

						Console.WriteLine(message);
						log.Debug(message);
						host.Start();
					}
					catch (Exception ex)
					{
						Console.WriteLine($"Https server failed : {ex.Message}");
						log.Warn(ex);
					}
				});
			}, mongo => // mongodb 
			{
				mongoProcess = mongo;

				log.Debug("Starting mongodb");
				bool mongoStarted = mongoProcess.Start();
				if (mongoStarted)
				{
					log.Debug("New mongodb process started");
				}

				// An exception from Start is rethrown to the factory; a plain false result from
				// Process.Start is not treated as an error here.
				if (!mongoStarted && (mongoProcess.Error != null))
				{
					log.Error("Mongodb could not start");
					log.Error(mongoProcess.Error);
					throw mongoProcess.Error;
				}
			});

			fsWatcher = new FsWatcher(factory);
			// log settings
			Settings.LogSettings();
		}

		public static ServerWrapper CreateServer(bool forTesting = false)
		{
			return new ServerWrapper(forTesting);
		}

		public void Start()
		{
			var asm = Assembly.GetExecutingAssembly();
			log.Info($"Starting CLRContainer , Version = {asm.GetName().Version},  ApiVersion = {ApiVersionManager.ContainerApiVersion}");
			// Must run before the servers start, since both are created over this factory.
			factory.Init(Settings.ZkConnectionString, Settings.ZkPath);

			fsWatcher.Start();

			Task.Factory.StartNew(() =>
			{
				log.Info("Starting thrift server...");
				string data = Settings.Transport == ServerTransport.Pipes ? $"pipe name= {Settings.PipeName}" : $"address= {Settings.Address}:{Settings.Port}";
				Console.WriteLine($"Starting container service, transport= {Settings.Transport}, {data}");
				// The server and transport fields are set inside the task, so Dispose can run
				// while they are still null; the null checks there cover that.
				server = ThriftServer.CreateServer(factory, out serverTransport);
				server.Serve();
			}).ContinueWith(task => log.Error("Thrift server failed", task.Exception), TaskContinuationOptions.OnlyOnFaulted);

			Task.Factory.StartNew(() =>
			{
				log.Info("Starting connector management service...");

				var data = Settings.ManagementTransport == ServerTransport.Pipes ? $"pipe name= {Settings.ManagementPipeName}" : $"address= {Settings.Address}:{Settings.ManagementPort}";
				Console.WriteLine($"Starting management service, transport= {Settings.ManagementTransport}, {data}");
				managementServer = ConnectorServiceImpl.CreateServer(factory, fsWatcher, out managementServerTransport);
				managementServer.Serve();
			}).ContinueWith(task => log.Error("Connector management service failed", task.Exception), TaskContinuationOptions.OnlyOnFaulted);
		}

		public void Dispose()
		{
			log.Info("Stopping thrift server ...");
			try
			{
				server?.Stop();
				serverTransport?.Close();

				managementServer?.Stop();
				managementServerTransport?.Close();

				host?.Stop();
				host?.SafeDispose();
				etwListener?.SafeDispose();

				fsWatcher.SafeDispose();

				mongoProcess?.SafeDispose();
				timer.SafeDispose();
			}
			finally
			{
				// Runs in finally so the factory is released even if stopping a server or
				// transport throws; clearing the field makes a second Dispose skip it.
				factory?.SafeDispose();
				factory = null;
			}
		}
	}
}
