// Stand-in for the outside servers eZdravie Server talks to (NCZI eHealth, Talvatix Server, support upload,
// doctor lookup, update feed, metrics). One console program on 127.0.0.1; each server is a handler under its own
// path prefix. Answers are computed from the request and the files in data/, never canned.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Servers
{
    /// <summary>Jeden stand-in server: obslúži požiadavky pod svojou predponou cesty (napr. "/nczi").</summary>
    public interface IStandIn
    {
        string Prefix { get; }
        void Handle(HttpListenerContext ctx, string path);
    }

    public sealed class StandInHost : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<IStandIn> _handlers = new List<IStandIn>();
        private readonly Thread _thread;

        public int Port { get; }
        public string DataDir { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port;

        public StandInHost(int port, string dataDir)
        {
            Port = port;
            DataDir = dataDir;
            // Každý stand-in sa zaregistruje tu.
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true, Name = "StandInHost" };
            _thread.Start();
        }

        public void Add(IStandIn handler) => _handlers.Add(handler);
        public IReadOnlyList<IStandIn> Handlers => _handlers;

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Dispatch(ctx));
            }
        }

        private void Dispatch(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            try
            {
                foreach (var h in _handlers)
                {
                    if (path.StartsWith(h.Prefix + "/", StringComparison.OrdinalIgnoreCase) || path == h.Prefix)
                    {
                        h.Handle(ctx, path.Substring(h.Prefix.Length));
                        return;
                    }
                }
                Reply(ctx, 404, "text/plain", "not found: " + path);
            }
            catch (Exception ex)
            {
                try { Reply(ctx, 500, "text/plain", ex.Message); } catch { }
            }
        }

        public static string ReadBody(HttpListenerContext ctx)
        {
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                return r.ReadToEnd();
        }

        public static void Reply(HttpListenerContext ctx, int status, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType + "; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
            foreach (var h in _handlers) (h as IDisposable)?.Dispose(); // vlastné porty (Graphite, TLS Talvatix)
        }
    }

    public static class Program
    {
        /// <summary>Spustí všetky stand-iny na 127.0.0.1:port s dátami v dataDir.</summary>
        public static StandInHost Start(int port, string dataDir)
        {
            var host = new StandInHost(port, dataDir);
            host.Add(new NcziServer(host));
            host.Add(new TalvatixServer(host));
            host.Add(new SupportUploadServer(host));
            host.Add(new DiagServer(host));
            host.Add(new DoctorLookupServer(host));
            host.Add(new UpdateFeedServer(host));
            host.Add(new MetricsServer(host));
            return host;
        }

        public static int Main(string[] args)
        {
            int port = 5080;
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--data") data = args[i + 1];
            }
            using (var host = Start(port, data))
            {
                Console.WriteLine("Stand-in servers on " + host.BaseUrl + " (Ctrl+C to stop)");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
