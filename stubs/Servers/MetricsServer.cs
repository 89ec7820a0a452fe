// Stand-in for the telemetry side (telemetry.example): GET /metrics/cfg.txt serves data/metrics-cfg.txt, the switch
// MetricsControl polls ("r:<minutes>;status:<true|false>"), and a Graphite receiver (plaintext protocol over TCP on
// port+2) appends every line it gets to <temp>/ezs-servers-<port>/graphite.txt.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed class MetricsServer : IStandIn, IDisposable
    {
        public void Dispose() => _graphite.Stop();

        private readonly string _configFile;
        private readonly TcpListener _graphite;
        private readonly object _lock = new object();

        public string Prefix => "/metrics";
        public int GraphitePort { get; }
        /// <summary>Súbor s prijatými riadkami Graphite.</summary>
        public string GraphiteFile { get; }

        public MetricsServer(StandInHost host)
        {
            _configFile = Path.Combine(host.DataDir, "metrics-cfg.txt");
            GraphitePort = host.Port + 2;
            GraphiteFile = Path.Combine(Path.GetTempPath(), "ezs-servers-" + host.Port, "graphite.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(GraphiteFile));
            _graphite = new TcpListener(IPAddress.Loopback, GraphitePort);
            _graphite.Start();
            new Thread(AcceptGraphite) { IsBackground = true, Name = "Graphite" }.Start();
            Console.WriteLine("metrics: {0}{1}/cfg.txt, graphite: net.tcp://127.0.0.1:{2} (riadky: {3})", host.BaseUrl, Prefix, GraphitePort, GraphiteFile);
        }

        public void Handle(HttpListenerContext ctx, string path)
        {
            if (ctx.Request.HttpMethod == "GET" && path == "/cfg.txt")
                StandInHost.Reply(ctx, 200, "text/plain", File.ReadAllText(_configFile));
            else
                StandInHost.Reply(ctx, 404, "application/json", new JObject { ["error"] = "Neznáma cesta " + path }.ToString());
        }

        private void AcceptGraphite()
        {
            while (true)
            {
                TcpClient client;
                try { client = _graphite.AcceptTcpClient(); }
                catch { return; }
                new Thread(() => Receive(client)) { IsBackground = true }.Start();
            }
        }

        // Plaintext Graphite: "<cesta metriky> <hodnota> <unix čas>\n" na riadok.
        private void Receive(TcpClient client)
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream()))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Every line is appended as received, with no check of the path, value or
                    // timestamp, unlike a Graphite carbon receiver, which parses each line and
                    // drops malformed ones.
                    lock (_lock) File.AppendAllText(GraphiteFile, line + "\n");
                }
            }
        }
    }
}
