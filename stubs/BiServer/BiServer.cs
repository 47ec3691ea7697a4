// Stands in for the BI server's REST API that Fenbeno.Connectors.EC2EC signs in to and posts to.
// Plain: one user/password, tokens kept in memory, replies read from files in a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json.Linq;

namespace BiServer
{
    /// <summary>
    /// Listens on http://127.0.0.1:Port/. POST api/v1/authentication/login with form fields username and password
    /// returns {"success":true,"access_token":...} for the configured user, 401 with {"success":false,"error":...}
    /// otherwise. Any other POST needs "Authorization: Bearer token" (401 without, 403 with an unknown token) and is
    /// answered with the file ReplyFolder/path.json (404 if there is none).
    /// </summary>
    public sealed class Server : IDisposable
    {
        public const string LoginPath = "/api/v1/authentication/login";

        private readonly string _user;
        private readonly string _password;
        private readonly string _replyFolder;
        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;

        public int Port { get; }

        public Server(string user, string password, string replyFolder, int port = 0)
        {
            _user = user;
            _password = password;
            _replyFolder = replyFolder;
            Port = port != 0 ? port : FreePort();
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", Port));
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                try { Answer(context.Request, context.Response); }
                catch (ObjectDisposedException) { } // Mono already answered it itself (411 for a POST without length)
                finally { context.Response.Close(); }
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (request.HttpMethod != "POST")
            {
                Reply(response, 405, new JObject { ["error"] = "Only POST is served" }.ToString());
                return;
            }
            string body;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                body = reader.ReadToEnd();

            string path = request.Url.AbsolutePath;
            if (path == LoginPath)
            {
                var form = HttpUtility.ParseQueryString(body);
                if (form["username"] != _user || form["password"] != _password)
                {
                    Reply(response, 401, new JObject { ["success"] = false, ["error"] = "Invalid username or password" }.ToString());
                    return;
                }
                string token = Guid.NewGuid().ToString("N");
                lock (_tokens) _tokens.Add(token);
                Reply(response, 200, new JObject { ["success"] = true, ["access_token"] = token }.ToString());
                return;
            }

            string authorization = request.Headers["Authorization"] ?? "";
            if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                Reply(response, 401, new JObject { ["error"] = "Authorization required" }.ToString());
                return;
            }
            bool known;
            lock (_tokens) known = _tokens.Contains(authorization.Substring(7).Trim());
            if (!known)
            {
                Reply(response, 403, new JObject { ["error"] = "Invalid token" }.ToString());
                return;
            }

            string file = Path.Combine(_replyFolder, path.Trim('/') + ".json");
            if (!File.Exists(file))
            {
                Reply(response, 404, new JObject { ["error"] = "Not found: " + path }.ToString());
                return;
            }
            Reply(response, 200, File.ReadAllText(file));
        }

        private static void Reply(HttpListenerResponse response, int status, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            response.StatusCode = status;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        /// <summary>BiServer.exe user password replyFolder [port]: serves until Enter is pressed.</summary>
        public static void Main(string[] args)
        {
            using (var server = new Server(args[0], args[1], args[2], args.Length > 3 ? int.Parse(args[3]) : 0))
            {
                Console.WriteLine("Listening on http://127.0.0.1:{0}/", server.Port);
                Console.ReadLine();
            }
        }
    }
}
