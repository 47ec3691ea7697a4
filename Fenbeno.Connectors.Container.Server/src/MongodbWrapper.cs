/*
 * Manages a local mongod-rest.exe process kept in a "mongodb" subfolder of the given main folder.
 * The constructor writes mongodb.cfg from its template if the file is missing, then prepares the
 * process. Start launches the process and begins draining both output streams. Stop asks the
 * server to shut down through mongo.exe if that client is present, then either collects the exit
 * code and output or kills the process. Dispose runs Stop only if it has not already run, then
 * releases the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using log4net;
using Fenbeno.Connectors.Base;

namespace Fenbeno.Connectors.Container.Server
{

	public class MongodbWrapper : IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(MongodbWrapper).FullName);
		private readonly Process process;
		private Task<string> outputReader;
		private Task<string> errorReader;
		/// <summary>
		/// Set by Stop, so a later Dispose does not try to stop the server a second time.
		/// </summary>
		private bool isDisposed;

		public string StandardOutput { get; private set; }
		public string StandardError { get; private set; }
		public int ExitCode { get; private set; }
		public Exception Error { get; private set; }

		private readonly string mongodbRootFolder;

		public MongodbWrapper(string mainFolder)
		{
			mongodbRootFolder = Path.Combine(mainFolder, "mongodb");

			// An existing mongodb.cfg is kept as it is, so the template is only applied on the
			// first run in a folder.
			string configFilePath = Path.Combine(mongodbRootFolder, "mongodb.cfg");
			if (!File.Exists(configFilePath))
			{
				// create config from the template file
				string templateFilePath = Path.Combine(mongodbRootFolder, "mongodb.cfg.template");
				if (!File.Exists(templateFilePath))
				{
					var msg = $"File {templateFilePath} was not found.";
					log.Warn(msg);
					throw new FileNotFoundException(msg);
				}

				var content = File.ReadAllText(templateFilePath);

				//must be posix style path
				var dir = new Uri(mongodbRootFolder).AbsolutePath;
                dir = Uri.UnescapeDataString(dir);

				// Every {0} in the template becomes the folder path; any literal brace in the
				// template must be doubled, or string.Format throws a FormatException.
				content = string.Format(content, dir);

				File.WriteAllText(configFilePath, content);
			}

			string fileName = Path.Combine(mongodbRootFolder, "mongod-rest.exe");
			// The config path is quoted so that a folder name with spaces still reaches mongod as
			// one argument.
			string arguments = $@"--config=""{configFilePath}""";
			string workingDirectory = mongodbRootFolder;
			process = new Process
			{
				StartInfo =
				{
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardError = true,
					RedirectStandardOutput = true,
					FileName = fileName,
					Arguments = arguments,
					WorkingDirectory = workingDirectory
				},
				EnableRaisingEvents = true,
			};
		}

		/// <summary>
		/// Returns false with Error set when Process.Start throws; the reader tasks are not created
		/// in that case, which Stop relies on.
		/// </summary>
		public bool Start()
		{
			try
			{
				bool res = process.Start();
				// Both redirected streams are read to the end in the background so that a full
				// pipe buffer does not block mongod while it runs.
				outputReader = Task.Factory.StartNew(() => process.StandardOutput.ReadToEnd());
				errorReader = Task.Factory.StartNew(() => process.StandardError.ReadToEnd());
				return res;
			}
			catch (Exception ex)
			{
				Error = ex;
				return false;
			}
		}

		public void Stop()
		{
			isDisposed = true;

			// Start failed: there is no mongod to stop.
			if (outputReader == null)
			{
				return;
			}

			if (File.Exists(Path.Combine(mongodbRootFolder, "mongo.exe")))
			{
				// try to exit mongo gracefully
				log.Debug("Mongo stopping");

				string fileName = Path.Combine(mongodbRootFolder, "mongo.exe");
				string args = $@"localhost:{Settings.MongodbPort}/admin --eval ""db.getSiblingDB('admin').shutdownServer()""";
				string workingDirectory = mongodbRootFolder;

				log.Debug($"Running command : {fileName} {args}");

				var p = new Process()
				{
					StartInfo =
					{
						UseShellExecute = false,
						CreateNoWindow = true,
						FileName = fileName,
						Arguments = args,
						WorkingDirectory = workingDirectory
					},
					EnableRaisingEvents = true,
				};

				p.Start();

				int i;
                // Polls every 5 seconds for at most 10 rounds, so the shutdown client gets up to
                // about 50 seconds.
                for (i = 0; !p.HasExited && (i < 10); i++)
                {
					System.Threading.Thread.Sleep(TimeSpan.FromSeconds(5));
				}

				log.Debug($"Waited for {i * 5} sec.  Stopped = {p.HasExited}");
				p.Dispose();
			}

			// Mongod gets a further 10 seconds after the shutdown command, or after no command at
			// all when mongo.exe is absent.
			if (process.WaitForExit((int)TimeSpan.FromSeconds(10).TotalMilliseconds) || process.HasExited)
			{
                log.Debug("Mongodb gracefully stopped");
				// The readers only finish once the process has closed its streams, so the results
				// are read after waiting for both.
				Task.WaitAll(outputReader, errorReader);

				StandardOutput = outputReader.Result;
				StandardError = errorReader.Result;
				ExitCode = process.ExitCode;
			}
            else
            {
                log.Debug("Could not gracefully stop mongodb - killing it");
                // After Kill, the readers and WaitForExit are waited on so that ExitCode and the
                // captured output are available.
                process.Kill();
				Task.WaitAll(outputReader, errorReader);
				process.WaitForExit();
				ExitCode = process.ExitCode;
				StandardOutput = outputReader.Result;
				StandardError = errorReader.Result;
			}
		}

		public void Dispose()
		{
			if (!isDisposed)
			{
				Stop();
			}
			process.Dispose();
		}
	}
}
