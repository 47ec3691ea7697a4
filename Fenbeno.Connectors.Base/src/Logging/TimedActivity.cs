/*
 * Logs "Starting" on construction and an "Ending Took" line with the elapsed time on Dispose, both
 * through a logger prefixed with the activity name and a fresh GUID, so the two lines can be
 * paired. ErrorLevel sets a threshold that raises the ending line to Error when exceeded; the
 * default TimeSpan.MaxValue never is.
 */
#region

using System;
using System.Diagnostics;

using log4net;
using log4net.Core;
using log4net.Util;

#endregion

namespace Fenbeno.Connectors.Base.Logging
{
	public class TimedActivity : IDisposable
	{
		private TimeSpan errorLevelTimeout;
		private readonly Level logLevel;
		private readonly Stopwatch watch;
		public ILog Log { get; }

		public TimedActivity(string activity, ILog logger, Level logLevel)
		{
			Log = logger;

			this.logLevel = logLevel;
			watch = Stopwatch.StartNew();
			var operationId = Guid.NewGuid();

			errorLevelTimeout = TimeSpan.MaxValue;
			Log = new ExtendedLogger(logger)
			{
				Prefix = $"Activity [{activity}] ID [{operationId}] "
			};
			Log.Log(this.logLevel, "Starting");
		}

		public void Dispose()
		{
			var actualLogLevel = logLevel;
			string message;

			if (watch.Elapsed > errorLevelTimeout)
			{
				actualLogLevel = Level.Error;
				message = errorLevelTimeout != TimeSpan.MaxValue ? $"Ending Took [{watch.Elapsed}] Expected [{errorLevelTimeout}]" : $"Ending Took [{watch.Elapsed}] Expected [Infinite]";
			}
			else
			{
				message = $"Ending Took [{watch.Elapsed}]";
			}

			Log.Log(actualLogLevel, message);
		}

		/// <summary>
		/// Returns this for chaining: with ErrorLevel(TimeSpan.FromSeconds(5)) on an activity in a
		/// using block, a seven second run logs its end at Error.
		/// </summary>
		public TimedActivity ErrorLevel(TimeSpan timespan)
		{
			errorLevelTimeout = timespan;
			return this;
		}
	}
}
