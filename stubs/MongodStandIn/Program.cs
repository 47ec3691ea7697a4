// Stands in for mongod as MongodbWrapper runs it (mongod-rest.exe --config=path): reads net.bindIp and net.port
// from the YAML config and accepts connections there until the process is stopped. It serves no data.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace MongodStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string configPath = args.Select(a => a.Trim()).First(a => a.StartsWith("--config=")).Substring("--config=".Length).Trim('"');
            var settings = File.ReadAllLines(configPath).Select(line => line.Split(new[] { ':' }, 2))
                .Where(pair => pair.Length == 2).ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());

            var address = IPAddress.Parse(settings.TryGetValue("bindIp", out var ip) ? ip : "127.0.0.1");
            var listener = new TcpListener(address, int.Parse(settings["port"]));
            listener.Start();
            Console.WriteLine($"waiting for connections on port {settings["port"]}");

            while (true)
            {
                listener.AcceptTcpClient().Close();
            }
        }
    }
}
