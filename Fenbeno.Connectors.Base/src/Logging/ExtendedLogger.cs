/*
 * Wraps the logger behind an existing ILog so that each of the ten overridden Debug, Info, Warn,
 * Error and Fatal overloads logs Prefix followed by the message. Prefix may be changed at any time
 * and applies from the next call.
 */
#region

using System;

using log4net;
using log4net.Core;

#endregion

namespace Fenbeno.Connectors.Base.Logging
{
	/// <summary>
	/// An ILog over another logger's ILogger that writes Prefix before every message.
	/// </summary>
	public class ExtendedLogger : LogImpl
	{
		public ExtendedLogger(ILog log) : base(log.Logger)
		{
		}

		public string Prefix { get; set; } = string.Empty;

		/// <summary>
		/// Concatenation turns the message into a string: a null message logs just the prefix, and
		/// an object logs its ToString. For example, Prefix "[s1] " with 42 gives "[s1] 42".
		/// </summary>
		private object Prefixed(object message) => Prefix + message;

		public override void Debug(object message) => base.Debug(Prefixed(message));
		public override void Debug(object message, Exception exception) => base.Debug(Prefixed(message), exception);
		public override void Info(object message) => base.Info(Prefixed(message));
		public override void Info(object message, Exception exception) => base.Info(Prefixed(message), exception);
		public override void Warn(object message) => base.Warn(Prefixed(message));
		public override void Warn(object message, Exception exception) => base.Warn(Prefixed(message), exception);
		public override void Error(object message) => base.Error(Prefixed(message));
		public override void Error(object message, Exception exception) => base.Error(Prefixed(message), exception);
		public override void Fatal(object message) => base.Fatal(Prefixed(message));
		public override void Fatal(object message, Exception exception) => base.Fatal(Prefixed(message), exception);
	}
}
