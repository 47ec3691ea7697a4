// Stands in for Thrift.Transport of the Apache Thrift C# library (old synchronous API): stream, TCP socket, named pipe,
// TLS and HTTP transports, the framed transport (each message preceded by its i32 big-endian length) and the server
// transports that accept clients.
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Thrift.Transport
{
    /// <summary>
    /// Transports move raw bytes. ReadAll loops over Read until the count is filled. The
    /// stream-based and HTTP transports hold writes in memory until Flush, and the framed transport
    /// prefixes each flushed buffer with its length and reads one whole frame at a time. Server
    /// transports hand out one TTransport per accepted client, which its user must later Close.
    /// </summary>
    [Serializable]
    public class TTransportException : TException
    {
        public enum ExceptionType { Unknown, NotOpen, AlreadyOpen, TimedOut, EndOfFile, Interrupted }
        public ExceptionType Type { get; }
        public TTransportException(string message) : this(ExceptionType.Unknown, message) { }
        public TTransportException(ExceptionType type, string message) : base(message) { Type = type; }
    }

    public abstract class TTransport : IDisposable
    {
        public abstract bool IsOpen { get; }
        public abstract void Open();
        public abstract void Close();
        public abstract int Read(byte[] buf, int off, int len);
        public abstract void Write(byte[] buf, int off, int len);
        public void Write(byte[] buf) => Write(buf, 0, buf.Length);
        public virtual void Flush() { }
        public void Dispose() => Close();

        public int ReadAll(byte[] buf, int off, int len)
        {
            for (int got = 0; got < len;)
            {
                int n = Read(buf, off + got, len - got);
                if (n <= 0) throw new TTransportException(TTransportException.ExceptionType.EndOfFile, "Cannot read, remote side has closed");
                got += n;
            }
            return len;
        }
    }

    public class TTransportFactory
    {
        public virtual TTransport GetTransport(TTransport trans) => trans;
    }

    /// <summary>A transport over streams; writes are kept until Flush sends them at once.</summary>
    public class TStreamTransport : TTransport
    {
        protected Stream inputStream, outputStream;
        private readonly MemoryStream writeBuffer = new MemoryStream();

        protected TStreamTransport() { }
        public TStreamTransport(Stream inputStream, Stream outputStream) { this.inputStream = inputStream; this.outputStream = outputStream; }

        public Stream InputStream => inputStream;
        public Stream OutputStream => outputStream;
        public override bool IsOpen => inputStream != null || outputStream != null;
        public override void Open() { }

        public override void Close()
        {
            inputStream?.Close();
            outputStream?.Close();
            inputStream = outputStream = null;
        }

        public override int Read(byte[] buf, int off, int len)
        {
            if (inputStream == null) throw new TTransportException(TTransportException.ExceptionType.NotOpen, "Cannot read from null inputstream");
            return inputStream.Read(buf, off, len);
        }

        /// <summary>
        /// Writes collect in memory and reach the stream only on Flush, and a missing output stream
        /// is only noticed there. The library's stream transport writes straight to the stream and
        /// throws NotOpen from Write itself.
        /// </summary>
        public override void Write(byte[] buf, int off, int len) => writeBuffer.Write(buf, off, len);

        public override void Flush()
        {
            if (outputStream == null) throw new TTransportException(TTransportException.ExceptionType.NotOpen, "Cannot flush null outputstream");
            outputStream.Write(writeBuffer.GetBuffer(), 0, (int)writeBuffer.Length);
            writeBuffer.SetLength(0);
            outputStream.Flush();
        }

        /// <summary>Reads through a buffer, writes straight to the stream (writes are buffered above).</summary>
        protected void SetStream(Stream stream)
        {
            inputStream = new BufferedStream(stream);
            outputStream = stream;
        }
    }

    public class TSocket : TStreamTransport
    {
        private readonly string host;
        private readonly int port;
        private TcpClient client;

        public TSocket(TcpClient client)
        {
            this.client = client;
            if (client.Connected) SetStream(client.GetStream());
        }

        public TSocket(string host, int port) { this.host = host; this.port = port; }

        public TcpClient TcpClient => client;
        public override bool IsOpen => client != null && client.Connected && inputStream != null;

        /// <summary>
        /// The stub neither checks the port nor limits how long Connect may wait. The library's
        /// TSocket also refuses a port of zero or below with NotOpen and gives up connecting after
        /// its Timeout.
        /// </summary>
        public override void Open()
        {
            if (IsOpen) throw new TTransportException(TTransportException.ExceptionType.AlreadyOpen, "Socket already connected");
            if (string.IsNullOrEmpty(host)) throw new TTransportException(TTransportException.ExceptionType.NotOpen, "Cannot open null host");
            client = new TcpClient { NoDelay = true };
            try { client.Connect(host, port); }
            catch (SocketException ex) { client.Close(); client = null; throw new TTransportException(TTransportException.ExceptionType.NotOpen, ex.Message); }
            SetStream(client.GetStream());
        }

        public override void Close()
        {
            base.Close();
            client?.Close();
            client = null;
        }
    }

    public class TNamedPipeClientTransport : TStreamTransport
    {
        private readonly string serverName, pipeName;
        private NamedPipeClientStream pipe;

        public TNamedPipeClientTransport(string pipe) : this(".", pipe) { }
        public TNamedPipeClientTransport(string server, string pipe) { serverName = server; pipeName = pipe; }

        public override bool IsOpen => pipe != null && pipe.IsConnected;

        public override void Open()
        {
            if (IsOpen) throw new TTransportException(TTransportException.ExceptionType.AlreadyOpen, "Pipe already open");
            pipe = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.None);
            try { pipe.Connect(5000); }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException) { pipe.Dispose(); pipe = null; throw new TTransportException(TTransportException.ExceptionType.NotOpen, ex.Message); }
            SetStream(pipe);
        }

        public override void Close() { base.Close(); pipe = null; }
    }

    /// <summary>
    /// Sends what was written as the body of one HTTP POST on Flush; the response body is what is read next.
    /// </summary>
    public class THttpClient : TTransport
    {
        private readonly Uri uri;
        private readonly MemoryStream writeBuffer = new MemoryStream();
        private Stream response;
        private bool open;

        public THttpClient(Uri uri) { this.uri = uri; }

        public override bool IsOpen => open;
        public override void Open() => open = true;
        public override void Close() { open = false; response = null; }

        public override int Read(byte[] buf, int off, int len)
        {
            if (response == null) throw new TTransportException(TTransportException.ExceptionType.NotOpen, "No request has been sent");
            return response.Read(buf, off, len);
        }

        public override void Write(byte[] buf, int off, int len) => writeBuffer.Write(buf, off, len);

        public override void Flush()
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Method = "POST";
                request.ContentType = request.Accept = "application/x-thrift";
                request.ContentLength = writeBuffer.Length;
                using (var body = request.GetRequestStream()) body.Write(writeBuffer.GetBuffer(), 0, (int)writeBuffer.Length);
                var received = new MemoryStream();
                using (var answer = request.GetResponse())
                using (var stream = answer.GetResponseStream()) stream.CopyTo(received);
                received.Position = 0;
                response = received;
            }
            catch (WebException ex) { throw new TTransportException(TTransportException.ExceptionType.Unknown, ex.Message); }
            finally { writeBuffer.SetLength(0); }
        }
    }

    public class TFramedTransport : TTransport
    {
        private readonly TTransport transport;
        private readonly MemoryStream writeBuffer = new MemoryStream();
        private MemoryStream readBuffer = new MemoryStream();
        private readonly byte[] header = new byte[4];

        public class Factory : TTransportFactory
        {
            public override TTransport GetTransport(TTransport trans) => new TFramedTransport(trans);
        }

        public TFramedTransport(TTransport transport) { this.transport = transport; }

        public override bool IsOpen => transport.IsOpen;
        public override void Open() => transport.Open();
        public override void Close() => transport.Close();

        public override int Read(byte[] buf, int off, int len)
        {
            if (readBuffer.Position == readBuffer.Length)
            {
                transport.ReadAll(header, 0, 4);
                int size = (header[0] << 24) | (header[1] << 16) | (header[2] << 8) | header[3];
                if (size < 0) throw new TTransportException(TTransportException.ExceptionType.Unknown, "Read a negative frame size (" + size + ")");
                var frame = new byte[size];
                transport.ReadAll(frame, 0, size);
                readBuffer = new MemoryStream(frame);
            }
            return readBuffer.Read(buf, off, len);
        }

        public override void Write(byte[] buf, int off, int len) => writeBuffer.Write(buf, off, len);

        public override void Flush()
        {
            int size = (int)writeBuffer.Length;
            header[0] = (byte)(size >> 24); header[1] = (byte)(size >> 16); header[2] = (byte)(size >> 8); header[3] = (byte)size;
            transport.Write(header, 0, 4);
            transport.Write(writeBuffer.GetBuffer(), 0, size);
            writeBuffer.SetLength(0);
            transport.Flush();
        }
    }

    public abstract class TServerTransport
    {
        public abstract void Listen();
        public abstract void Close();
        protected abstract TTransport AcceptImpl();

        public TTransport Accept() => AcceptImpl() ?? throw new TTransportException("accept() may not return NULL");
    }

    public class TServerSocket : TServerTransport
    {
        protected readonly int port;
        protected readonly int clientTimeout;
        private TcpListener listener;

        public TServerSocket(int port) : this(port, 0) { }
        public TServerSocket(int port, int clientTimeout) { this.port = port; this.clientTimeout = clientTimeout; }

        public override void Listen()
        {
            if (listener != null) return;
            listener = new TcpListener(IPAddress.Any, port);
            try { listener.Start(); }
            catch (SocketException ex) { listener = null; throw new TTransportException(TTransportException.ExceptionType.NotOpen, "Could not listen on port " + port + ": " + ex.Message); }
        }

        public override void Close()
        {
            listener?.Stop();
            listener = null;
        }

        protected TcpClient AcceptClient()
        {
            var current = listener ?? throw new TTransportException(TTransportException.ExceptionType.NotOpen, "No underlying server socket.");
            try
            {
                var client = current.AcceptTcpClient();
                client.NoDelay = true;
                client.ReceiveTimeout = client.SendTimeout = clientTimeout;
                return client;
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                throw new TTransportException(listener == null ? TTransportException.ExceptionType.NotOpen : TTransportException.ExceptionType.Unknown, ex.Message);
            }
        }

        protected override TTransport AcceptImpl() => new TSocket(AcceptClient());
    }

    /// <summary>
    /// A TCP server socket whose clients talk TLS; the server shows the given certificate. Accepted transports always
    /// buffer their writes, so useBufferedSockets changes nothing.
    /// </summary>
    public class TTLSServerSocket : TServerSocket
    {
        private readonly X509Certificate2 certificate;
        private readonly RemoteCertificateValidationCallback clientCertValidator;
        private readonly LocalCertificateSelectionCallback localCertificateSelectionCallback;
        private readonly SslProtocols sslProtocols;

        public TTLSServerSocket(int port, int clientTimeout, bool useBufferedSockets, X509Certificate2 certificate,
            RemoteCertificateValidationCallback clientCertValidator = null,
            LocalCertificateSelectionCallback localCertificateSelectionCallback = null,
            SslProtocols sslProtocols = SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls) : base(port, clientTimeout)
        {
            if (!certificate.HasPrivateKey) throw new TTransportException(TTransportException.ExceptionType.Unknown, "Your server-certificate needs to have a private key");
            this.certificate = certificate;
            this.clientCertValidator = clientCertValidator;
            this.localCertificateSelectionCallback = localCertificateSelectionCallback;
            this.sslProtocols = sslProtocols;
        }

        protected override TTransport AcceptImpl()
        {
            var client = AcceptClient();
            var ssl = new SslStream(client.GetStream(), false, clientCertValidator, localCertificateSelectionCallback);
            try
            {
                ssl.AuthenticateAsServer(certificate, clientCertValidator != null, sslProtocols, false);
            }
            catch (Exception ex)
            {
                ssl.Dispose();
                client.Close();
                throw new TTransportException(TTransportException.ExceptionType.Unknown, "TLS handshake failed: " + ex.Message);
            }
            return new TStreamTransport(new BufferedStream(ssl), ssl);
        }
    }

    /// <summary>A named pipe server: each accepted client gets its own instance of the pipe.</summary>
    public class TNamedPipeServerTransport : TServerTransport
    {
        private readonly string pipeAddress;
        private NamedPipeServerStream pending;
        private volatile bool closed = true;

        public TNamedPipeServerTransport(string pipeAddress) { this.pipeAddress = pipeAddress; }

        public override void Listen() => closed = false;

        public override void Close()
        {
            closed = true;
            pending?.Dispose();
        }

        protected override TTransport AcceptImpl()
        {
            if (closed) throw new TTransportException(TTransportException.ExceptionType.NotOpen, "The pipe server is closed");
            var pipe = new NamedPipeServerStream(pipeAddress, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            pending = pipe;
            try
            {
                if (closed) throw new ObjectDisposedException(pipeAddress);
                pipe.EndWaitForConnection(pipe.BeginWaitForConnection(null, null));
                return new TStreamTransport(new BufferedStream(pipe), pipe);
            }
            catch (Exception ex)
            {
                pipe.Dispose();
                throw new TTransportException(closed ? TTransportException.ExceptionType.NotOpen : TTransportException.ExceptionType.Unknown, ex.Message);
            }
            finally { pending = null; }
        }
    }
}
