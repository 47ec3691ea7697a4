/*
 * Streams trace documents as UTF-8 JSON over one TCP connection to the configured host and port.
 * While no connection is up, documents wait in an in-memory buffer capped at 1000, with the oldest
 * dropped first, and a background task reconnects after a delay; a successful connect drains that
 * buffer. Writes are asynchronous, and a failed write puts its document back and reconnects.
 * Repeated connect failures trigger a 30-minute pause. SendBatch reports Ok once documents are
 * written or buffered, not when the remote host has received them, and reports Forbidden when the
 * agent check fails.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.Win32;

namespace Fenbeno.Connectors.Container.Tracing
{
    public class TcpLogSender : ILogSender
    {
        private readonly ILog log = LogManager.GetLogger(typeof(TcpLogSender).FullName);

        private readonly int remotePort = EtwSettings.RemotePort;
        private readonly IPAddress remoteIpAddress;
        private readonly string host = EtwSettings.RemoteHost;
        private readonly int bufferLimit = 1000;
        private readonly int maxRetry = 3;
        private readonly TimeSpan coolOutPeriod = TimeSpan.FromMinutes(30);
        /// <summary>
        /// UTF-8, as JSON is read, whatever the machine's ANSI code page.
        /// </summary>
        private readonly Encoding encoding = Encoding.UTF8;
        /// <summary>
        /// Every read and write of this queue takes bufferLock.
        /// </summary>
        private readonly Queue<IJsonDoc> eventBuffer = new Queue<IJsonDoc>();
        private readonly object bufferLock = new object();
        /// <summary>
        /// Taken only in Reconnect, so that at most one delayed connect is scheduled at a time.
        /// </summary>
        private readonly object syncRoot = new object();
        /// <summary>
        /// Starts at DateTime.MinValue, so there is no wait until the first cool-out sets it.
        /// </summary>
        private DateTime nextRetry;
        private Task connectTask;
        private TcpClient client;
        private int retryCount;
        private Func<bool> isTcpEnabled;

        public TcpLogSender()
        {
            // Resolved once at construction; later DNS changes are not picked up, and a null
            // result makes every connect attempt throw.
            remoteIpAddress = Utility.HostName2IP(host);
            isTcpEnabled = IsMonitoringAgentInstalled;
        }

        public bool IsAgentEnabled => isTcpEnabled();

        public Task<Status> SendBatch(IJsonDoc[] data)
        {
            if (!IsAgentEnabled)
            {
                return Utility.FromResult(Status.Forbidden);
            }
            // Ok is returned even when the documents were only buffered.
            return Task.Factory.StartNew(() =>
            {
                Send(data);
                return Status.Ok;
            });
        }

        public void SetEnabledCheck(Func<bool> isEnabledFunc)
        {
            isTcpEnabled = isEnabledFunc;
        }

        private void Send(IJsonDoc[] docs)
        {
            if (client != null && client.Connected)
            {
                Array.ForEach(docs, WriteEvent);
                return;
            }

            // When not connected, the whole batch is buffered and a connect starts without the
            // usual delay.
            Array.ForEach(docs, Enqueue);

            Reconnect(null, 0);
        }

        private void WriteEvent(IJsonDoc doc)
        {
            if (doc == null)
            {
                return;
            }

            // No separator is written between documents, so the receiver gets the JSON objects
            // back to back.
            var jsonChars = doc.ToJson().ToCharArray();
            var buffer = encoding.GetBytes(jsonChars, 0, jsonChars.Length);

            // Copied to a local because Connect may close and replace the field at any time.
            var currentClient = client;
            if (currentClient == null || !currentClient.Connected)
            {
                Reconnect(doc, 2);
                return;
            }

            try
            {
                var networkStream = currentClient.GetStream();
                // The continuation runs only when the write faults or is cancelled; it re-buffers
                // the document and schedules a reconnect after 2 seconds.
                Task.Factory.FromAsync(
                        networkStream.BeginWrite(buffer, 0, buffer.Length, null, client),
                        networkStream.EndWrite
                    )
                    .ContinueWith(
                        tf =>
                        {
                            log.Error($"Unable to send logging event to remote host {host} on port {remotePort}.");
                            log.Error(tf.Exception);
                            Reconnect(doc, 2);
                        },
                        TaskContinuationOptions.NotOnRanToCompletion
                    );
            }
            catch (Exception ex)
            {
                // Handles synchronous failures, such as GetStream on a socket that has closed, the
                // same way as failed writes.
                log.Error($"Unable to send logging event to remote host {host} on port {remotePort}");
                log.Error(ex);
                Reconnect(doc);
            }
        }

        private void Enqueue(IJsonDoc doc)
        {
            lock (bufferLock)
            {
                eventBuffer.Enqueue(doc);
                // For example, with 1000 documents buffered, adding one makes 1001 and the oldest
                // is dropped, leaving the newest 1000.
                while (eventBuffer.Count > bufferLimit)
                {
                    eventBuffer.Dequeue();
                }
            }
        }

        /// <summary>
        /// Buffers the document first, so it is kept even when the cool-out or a pending connect
        /// means no new attempt starts here.
        /// </summary>
        private void Reconnect(IJsonDoc doc, int seconds = 2)
        {
            if (doc != null)
            {
                Enqueue(doc);
            }

            // After more than maxRetry failed connects in a row (4 with maxRetry 3; a successful
            // connect resets the count), the counter resets and retries pause for 30 minutes.
            if (retryCount > maxRetry)
            {
                log.Error($"Failed to connect to {host} more than {maxRetry} times.");
                retryCount = 0;
                nextRetry = DateTime.Now + coolOutPeriod;
                return;
            }
            var now = DateTime.Now;
            if (now < nextRetry)
            {
                log.Error($"Reconnect - is in chillout period left {(nextRetry - now)}");
                return;
            }

            lock (syncRoot)
            {
                // A connect is already pending, and its drain loop will pick up what was just
                // buffered if it succeeds.
                if (connectTask != null && !connectTask.IsCompleted)
                {
                    return;
                }

                connectTask = Task.Factory.StartNew(
                    _ =>
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(seconds));
                        Connect();
                    },
                    null
                );
            }
        }

        private void Connect()
        {
            // Closing and clearing the client first makes concurrent WriteEvent calls see no
            // connection and buffer their documents instead.
            if (client != null)
            {
                client.Close();
                client = null;
            }

            // connectTask is reassigned first to this outer task and then to the connect
            // continuation, so Reconnect's pending check follows whichever was stored last.
            connectTask =
                Task.Factory.StartNew(
                    _ =>
                    {
                        // Created with the resolved address's family, so an IPv6 address gets an
                        // IPv6 socket.
                        var tcpClient = new TcpClient(remoteIpAddress.AddressFamily);

                        connectTask = Task.Factory.FromAsync(
                                tcpClient.BeginConnect(remoteIpAddress, remotePort, null, tcpClient),
                                tcpClient.EndConnect
                            )
                            .ContinueWith(tc =>
                            {
                                // Only the failure counter changes here and no new attempt is
                                // scheduled, so the next try waits for another Reconnect call from
                                // a send or a failed write.
                                if (tc.IsFaulted)
                                {
                                    Interlocked.Increment(ref retryCount);
                                    tcpClient.Close();
                                    log.Error($"Failed to connect to {host}", tc.Exception);
                                    return;
                                }

                                // After a connect succeeds, the buffer is drained one document at
                                // a time, taking the lock only for each dequeue so Enqueue can
                                // still run, until this connection is lost (a failed write puts
                                // its document back in the buffer).
                                client = tcpClient;
                                connectTask = null;
                                // A successful connect clears the failure count that drives the
                                // 30-minute pause.
                                retryCount = 0;

                                while (true)
                                {
                                    IJsonDoc doc;

                                    lock (bufferLock)
                                    {
                                        if (eventBuffer.Count <= 0 || client != tcpClient || !tcpClient.Connected)
                                        {
                                            break;
                                        }

                                        doc = eventBuffer.Dequeue();
                                    }

                                    WriteEvent(doc);
                                }
                            });
                    },
                    null
                );
        }

        /// <summary>
        /// Checks only that the key exists in the 64-bit view of HKEY_LOCAL_MACHINE; its values are
        /// not read.
        /// </summary>
        private bool IsMonitoringAgentInstalled()
        {
            using (var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var registryKey = hive.OpenSubKey($"SOFTWARE\\Fenbeno\\Fenbeno_Monitoring"))
            {
                return registryKey != null;
            }
        }
    }
}
