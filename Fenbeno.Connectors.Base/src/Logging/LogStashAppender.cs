/*
 * Append writes events straight to the socket while a client is connected; otherwise it buffers
 * them and schedules a background connect. A successful connect drains the buffer on the
 * continuation thread, and any write that fails or finds no client re-buffers its event and asks
 * for another reconnect. The buffer is guarded by bufferLock and ConnectTask by syncRoot, while
 * retryCount and nextRetry throttle attempts across threads. Nothing is sent at all unless a
 * monitoring registry key existed when the appender was constructed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using log4net.Appender;
using log4net.Core;
using log4net.Util;

using Microsoft.Win32;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fenbeno.Connectors.Base.Logging
{
	/// <summary>
	/// log4net appender that writes each event as one line of JSON to a TCP endpoint, buffering up to
	/// BufferLimit events while disconnected and reconnecting in the background.
	/// </summary>
	public class LogStashAppender : AppenderSkeleton
	{
		/// <summary>
		/// Only whether this key exists under HKLM matters; its values are never read.
		/// </summary>
		private const string monitorAgentKey = @"SOFTWARE\Fenbeno\Fenbeno_Monitoring";

		private IPAddress remoteIpAddress;

		private int remotePort;
		private string host;
		/// <summary>
		/// Shared between appending threads and the connect continuation; only Connect sets or
		/// clears it.
		/// </summary>
		private TcpClient Client { get; set; }

		/// <summary>
		/// When exceeded, the oldest buffered events are dropped: with 1000 queued, a 1001st event
		/// pushes out the first.
		/// </summary>
		public int BufferLimit { get; set; } = 1000;
		public int MaxRetry { get; set; } = 3;
		public TimeSpan CoolOutPeriod { get; set; } = TimeSpan.FromMinutes(30);
		public Encoding Encoding { get; set; } = Encoding.Default;

		private readonly Queue<LoggingEvent> eventBuffer = new Queue<LoggingEvent>();
		private readonly object bufferLock = new object();
		private readonly object syncRoot = new object();
		private DateTime nextRetry;
		/// <summary>
		/// Read once in the constructor, so a key added later has no effect on an existing
		/// appender.
		/// </summary>
		private readonly bool isEnabled;
		private int retryCount;

		public LogStashAppender()
		{
			// Starting at -1 makes ActivateOptions fail unless RemotePort is configured.
			remotePort = -1;
			isEnabled = IsMonitoringAgentInstalled();
			// The Host setter runs here too, so construction throws if "localhost" resolves to no
			// address.
			Host = "localhost";
			nextRetry = DateTime.Now; // first time don't wait.
		}

		public string Host
		{
			get { return host; }
			set
			{
				// The name is resolved once, at set time, and the first address returned is used
				// for every later connect.
				remoteIpAddress = HostName2IP(value);
				if (remoteIpAddress == null)
				{
					throw new ArgumentException("Host");
				}

				host = value;
			}
		}

		public int RemotePort
		{
			get { return remotePort; }
			set
			{
				if (value < IPEndPoint.MinPort || value > IPEndPoint.MaxPort)
				{
					throw SystemInfo.CreateArgumentOutOfRangeException("value", value, "The value specified is less than " + IPEndPoint.MinPort.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + " or greater than " + IPEndPoint.MaxPort.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + ".");
				}

				remotePort = value;
			}
		}

		public override void ActivateOptions()
		{
			base.ActivateOptions();
			if (string.IsNullOrWhiteSpace(Host))
			{
				throw new ArgumentNullException("Host");
			}

			// Catches a port left at its initial -1.
			if (RemotePort < IPEndPoint.MinPort || RemotePort > IPEndPoint.MaxPort)
			{
				throw SystemInfo.CreateArgumentOutOfRangeException("RemotePort", RemotePort, "The RemotePort is less than " + IPEndPoint.MinPort.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + " or greater than " + IPEndPoint.MaxPort.ToString(System.Globalization.NumberFormatInfo.InvariantInfo) + ".");
			}
		}

		protected override void OnClose()
		{
			base.OnClose();
			Client?.Close();
		}

		protected override bool RequiresLayout
		{
			// log4net will not activate this appender without a layout configured, although
			// PrepareMessage builds its own JSON.
			get { return true; }
		}

		protected override void Append(LoggingEvent loggingEvent)
		{
			if (isEnabled == false)
			{
				ErrorHandler.Error("LogStashAppender::Append() is disabled");
				return;
			}

			if (Client != null && Client.Connected)
			{
				WriteEvent(loggingEvent);
			}
			else
			{
				// A zero delay makes the first connect attempt immediate; Reconnect also buffers
				// this event.
				Reconnect(loggingEvent, 0);
			}
		}

		protected override void Append(LoggingEvent[] loggingEvents)
		{
			if (isEnabled == false)
			{
				ErrorHandler.Error("LogStashAppender::Append() is disabled");
				return;
			}

			if (Client != null && Client.Connected)
			{
				Array.ForEach(loggingEvents, WriteEvent);
			}
			else
			{
				// Events are buffered here and Reconnect gets null, so none of them is queued
				// twice.
				Array.ForEach(loggingEvents, Enqueue);
				Reconnect(null, 0);
			}
		}

		private Task ConnectTask { get; set; }

		/// <summary>
		/// The two second default applies to reconnects triggered by failed or unconnected writes.
		/// </summary>
		private void Reconnect(LoggingEvent loggingEvent, int seconds = 2)
		{
			if (loggingEvent != null)
			{
				Enqueue(loggingEvent);
			}

			// After more than MaxRetry failures in a row (a successful connect resets the count) the
			// counter resets and reconnects are refused for CoolOutPeriod; with the defaults, the
			// fifth failure triggers a 30 minute pause.
			if (retryCount > MaxRetry)
			{
				ErrorHandler.Error($"Failed to connect to {Host} more than {MaxRetry} times.");
				retryCount = 0;
				nextRetry = DateTime.Now + CoolOutPeriod;
				return;
			}

			var now = DateTime.Now;
			if (now < nextRetry)
			{
				ErrorHandler.Error($"LogStashAppender::Append() is in chillout period left {nextRetry - now}");
				return;
			}

			// At most one connect task runs at a time; a caller that finds one running just
			// returns, its event already buffered.
			lock (syncRoot)
			{
				if (ConnectTask != null && ConnectTask.IsCompleted == false)
				{
					return;
				}

				ConnectTask = Task.Factory.StartNew(_ =>
				{
					Thread.Sleep(TimeSpan.FromSeconds(seconds)); // wait some time
					Connect();
				}, null);
			}
		}

		/// <summary>
		/// Closes and drops any existing client before dialing, so events written meanwhile see no
		/// client and get re-queued.
		/// </summary>
		private void Connect()
		{
			if (Client != null)
			{
				Client.Close();
				Client = null;
			}

			// ConnectTask is reassigned to this outer task, then to the connect continuation, and
			// finally to null on success. After a failure it stays as the completed continuation,
			// so the next Reconnect may start again.
			ConnectTask = Task.Factory.StartNew(_ =>
			{
				var client = new TcpClient(remoteIpAddress.AddressFamily);

				ConnectTask = Task.Factory.FromAsync(client.BeginConnect(remoteIpAddress, RemotePort, null, client),
					client.EndConnect).ContinueWith(tc =>
					{
						if (tc.IsFaulted)
						{
							// A failure schedules no retry by itself; the next appended event
							// triggers it, and after MaxRetry + 1 failures Reconnect imposes the
							// cool-out period.
							Interlocked.Increment(ref retryCount);
							client.Close();
							ErrorHandler.Error($"Failed to connect to {Host}", tc.Exception);
						}
						else
						{
							Client = client;
							ConnectTask = null;
							retryCount = 0;

							// start draining, until the buffer is empty or this connection is lost
							// (a failed write puts its event back in the buffer)
							while (true)
							{
								LoggingEvent loggingEvent;
								lock (bufferLock)
								{
									// Client != client stops this loop if a later Connect has
									// replaced the connection.
									if (eventBuffer.Count == 0 || Client != client || client.Connected == false)
									{
										break;
									}

									loggingEvent = eventBuffer.Dequeue();
								}

								// Written outside bufferLock so socket I/O never blocks Enqueue; a
								// failed write re-buffers the event behind newer ones.
								WriteEvent(loggingEvent);
							}
						}
					});
			}, null);
		}

		private void WriteEvent(LoggingEvent loggingEvent)
		{
			if (loggingEvent == null)
			{
				return;
			}

			// The message is formatted and encoded before the connection check, even if the event
			// ends up buffered.
			var msg = (PrepareMessage(loggingEvent) + Environment.NewLine).ToCharArray();
			var data = Encoding.GetBytes(msg);
			// A local copy, so a concurrent Connect that nulls Client cannot swap the client under
			// this write.
			var client = Client;
			if (client == null || client.Connected == false)
			{
				Reconnect(loggingEvent);
				return;
			}

			try
			{
				var stream = client.GetStream();
				// The continuation runs only when the write faults or is cancelled, and it
				// re-buffers the event with the default delay; a successful write has no
				// follow-up.
				Task.Factory.FromAsync(
					stream.BeginWrite(data, 0, data.Length, null, Client),
					stream.EndWrite).ContinueWith(tf =>
					{
						ErrorHandler.Error($"Unable to send logging event to remote host {Host} on port {RemotePort}.", tf.Exception, ErrorCode.WriteFailure);
						Reconnect(loggingEvent);
					},
					TaskContinuationOptions.NotOnRanToCompletion);
			}
			catch (Exception e)
			{
				ErrorHandler.Error($"Unable to send logging event to remote host {Host} on port {RemotePort}", e, ErrorCode.WriteFailure);

				// reschedule the logging for later usage
				Reconnect(loggingEvent);
			}
		}

		private void Enqueue(LoggingEvent loggingEvent)
		{
			lock (bufferLock)
			{
				eventBuffer.Enqueue(loggingEvent);
				// Trims from the front, dropping the oldest events first.
				while (eventBuffer.Count > BufferLimit)
				{
					eventBuffer.Dequeue();
				}
			}
		}

		private bool IsMonitoringAgentInstalled()
		{
			// The 64-bit registry view is used so the same key is found whether the process runs
			// as 32 or 64 bit.
			var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			using (var regkey = hklm.OpenSubKey(monitorAgentKey))
			{
				return regkey != null;
			}
		}

		private static IPAddress HostName2IP(string address)
		{
			IPAddress[] ips = Dns.GetHostAddresses(address);
			if (ips == null || ips.Length == 0)
			{
				return null;
			}

			return ips[0];
		}

		private static string PrepareMessage(LoggingEvent loggingEvent)
		{
			var loggingMessage = loggingEvent.MessageObject?.ToString() ?? string.Empty;
			// A message ending with the structured log suffix is sent unchanged; any other message
			// is wrapped in a JSON object with the event's metadata.
			if (loggingMessage.EndsWith(LoggerExtensionMethods.StructuredLogSuffix))
			{
				return loggingMessage; // the message is already a json
			}

			var jsonEvent = new JObject
			{
				{ "Log_Version", "1.0" },
				{ "Log_DateTime", loggingEvent.TimeStamp },
				{ "Log_Component", loggingEvent.LoggerName },
				{ "Log_Level", loggingEvent.Level.ToString() },
				{ "Log_Thread", loggingEvent.ThreadName },
				{ "Log_Message", loggingMessage }
			};

			if (loggingEvent.ExceptionObject != null)
			{
				jsonEvent.Add("Log_Exception", loggingEvent.ExceptionObject.CreateJsonFromException());
			}

			return JsonConvert.SerializeObject(jsonEvent); // remove any new lines inside the message
		}
	}
}
