// Náhrada za EmbedIO 3 (unosquare), ktorý sa neposkytuje: WebServer a jeho nastavenia.
// Vlastný HTTP/1.1 listener nad TcpListener (jedna požiadavka na spojenie, Connection: close),
// HTTPS cez SslStream s WebServerOptions.Certificate; prefixy http://*:p/, http://127.0.0.1:p/, https://*:p/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EmbedIO
{
    public enum HttpListenerMode
    {
        EmbedIO,
        Microsoft
    }

    public class WebServerOptions
    {
        internal readonly List<string> UrlPrefixes = new List<string>();
        internal HttpListenerMode Mode = HttpListenerMode.EmbedIO;

        public X509Certificate2 Certificate { get; set; }
    }

    public static class WebServerOptionsExtensions
    {
        public static WebServerOptions WithUrlPrefix(this WebServerOptions options, string urlPrefix)
        {
            options.UrlPrefixes.Add(urlPrefix);
            return options;
        }

        public static WebServerOptions WithMode(this WebServerOptions options, HttpListenerMode mode)
        {
            options.Mode = mode;
            return options;
        }
    }

    public delegate Task HttpExceptionHandlerCallback(IHttpContext context, IHttpException httpException);

    public class WebServer : IDisposable
    {
        private readonly WebServerOptions _options;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly List<TcpListener> _listeners = new List<TcpListener>();
        internal readonly List<WebModuleBase> Modules = new List<WebModuleBase>();

        public WebServer(WebServerOptions options)
        {
            _options = options;
        }

        internal HttpExceptionHandlerCallback OnHttpException { get; set; }

        // Naviaže všetky prefixy hneď (chyba naviazania = zlyhaný Task) a potom obsluhuje až do Dispose.
        public async Task RunAsync(CancellationToken cancellationToken = default)
        {
            using (cancellationToken.Register(Dispose))
            {
                var loops = new List<Task>();
                foreach (string prefix in _options.UrlPrefixes)
                {
                    int schemeEnd = prefix.IndexOf("://", StringComparison.Ordinal);
                    bool secure = prefix.StartsWith("https", StringComparison.OrdinalIgnoreCase);
                    string hostPort = prefix.Substring(schemeEnd + 3).Split('/')[0];
                    int colon = hostPort.LastIndexOf(':');
                    string host = colon > hostPort.LastIndexOf(']') ? hostPort.Substring(0, colon) : hostPort;
                    int port = colon > hostPort.LastIndexOf(']') ? int.Parse(hostPort.Substring(colon + 1)) : (secure ? 443 : 80);

                    IPAddress address = host == "*" || host == "+"
                        ? (Net.EndPointManager.UseIpv6 && Socket.OSSupportsIPv6 ? IPAddress.IPv6Any : IPAddress.Any)
                        : host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(host.Trim('[', ']'));
                    var listener = new TcpListener(address, port);
                    if (address.Equals(IPAddress.IPv6Any)) listener.Server.DualMode = true;
                    // Na Linuxe inak nový listener po reštarte narazí na spojenia v TIME_WAIT.
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    listener.Start();
                    lock (_listeners) _listeners.Add(listener);
                    loops.Add(AcceptLoopAsync(listener, secure));
                }
                await Task.WhenAll(loops).ConfigureAwait(false);
            }
        }

        private async Task AcceptLoopAsync(TcpListener listener, bool secure)
        {
            while (!_cts.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception) when (_cts.IsCancellationRequested)
                {
                    return;
                }
                _ = HandleClientAsync(client, secure);
            }
        }

        private async Task HandleClientAsync(TcpClient client, bool secure)
        {
            using (client)
            using (_cts.Token.Register(client.Close))
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (secure)
                    {
                        var ssl = new SslStream(stream, false);
                        await ssl.AuthenticateAsServerAsync(_options.Certificate, false,
                            SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false).ConfigureAwait(false);
                        stream = ssl;
                    }

                    var remote = (IPEndPoint)client.Client.RemoteEndPoint;
                    if (remote.Address.IsIPv4MappedToIPv6) remote = new IPEndPoint(remote.Address.MapToIPv4(), remote.Port);

                    HttpContext context = await HttpContext.ReadAsync(stream, remote, _cts.Token).ConfigureAwait(false);
                    if (context != null)
                    {
                        await HandleContextAsync(context).ConfigureAwait(false);
                        context.Response.Close();
                    }
                    stream.Dispose();
                }
                catch (Exception)
                {
                    // klient sa odpojil alebo poslal nezmysel; spojenie sa zavrie
                }
            }
        }

        // Moduly idú po poradí, kým niektorý požiadavku nevybaví (SetHandled alebo IsFinalHandler).
        private async Task HandleContextAsync(HttpContext context)
        {
            HttpException failure;
            try
            {
                foreach (var module in Modules)
                {
                    await module.HandleRequestAsync(context).ConfigureAwait(false);
                    if (context.IsHandled) return;
                }
                failure = new HttpException(404);
            }
            catch (HttpException ex)
            {
                failure = ex;
            }
            catch (Exception ex) when (!(ex is IOException))
            {
                failure = new HttpException(500, ex.Message);
            }

            if (context.Response.HeadersSent) return;
            context.Response.ClearBody();
            context.Response.StatusCode = failure.StatusCode;
            if (OnHttpException != null)
            {
                await OnHttpException(context, failure).ConfigureAwait(false);
            }
            else
            {
                await context.SendStringAsync(failure.Message, "text/plain", Encoding.UTF8).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            _cts.Cancel();
            lock (_listeners)
            {
                foreach (var listener in _listeners) listener.Stop();
                _listeners.Clear();
            }
        }
    }
}

namespace EmbedIO.Net
{
    public static class EndPointManager
    {
        public static bool UseIpv6 { get; set; } = true;
    }
}
