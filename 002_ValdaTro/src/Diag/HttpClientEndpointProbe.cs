/*
 * Decides whether an endpoint URL can be reached. IsReachableAsync first requires an absolute URL,
 * then routes by scheme: https goes to a raw TCP connect plus a TLS handshake, and every other
 * scheme goes to a HEAD request through one HttpClient shared by the whole type. Both routes read
 * the diagProbeTimeoutMs setting, which defaults to 5000 ms. Failures are logged and turned into
 * false, except that a TLS authentication failure counts as reachable. Cancellation that comes
 * from the caller's token is rethrown.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace ValdaTro.Diag
{
    // Reads appSettings keys:
    //   diagProbeTimeoutMs = "5000"
    public sealed class HttpClientEndpointProbe : IEndpointProbe
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The client is created once, when the type initializes, so its timeout is fixed at that
        /// moment. The TLS path rereads the setting on every call.
        /// </summary>
        private static readonly HttpClient _client = CreateClient();
        private static HttpClient CreateClient()
        {
            // With redirects turned off, a 3xx answer counts as a response from this host rather
            // than being followed elsewhere.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            var client = new HttpClient(handler);
            client.Timeout = TimeSpan.FromMilliseconds(GetTimeoutMs());
            return client;
        }
        private static int GetTimeoutMs()
        {
            int ms = 5000;
            var s = ConfigurationManager.AppSettings["diagProbeTimeoutMs"];
            int v;
            // Example: "2000" gives 2000, while a missing value, "abc", "0" or "-5" all keep 5000.
            if (!string.IsNullOrEmpty(s) && int.TryParse(s, out v) && v > 0) ms = v;
            return ms;
        }
        public async Task<bool> IsReachableAsync(string url, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(url)) return false;
            Uri uri;
            // Relative or malformed strings return false instead of throwing.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            if (uri.Scheme == Uri.UriSchemeHttps)
            {
                return await TlsHandshakeAsync(uri, ct).ConfigureAwait(false);
            }
            // Pre http:// -> HttpClient HEAD.
            return await HttpHeadAsync(url, ct).ConfigureAwait(false);
        }
        // Pouzi raw TcpClient + SslStream.AuthenticateAsClient namiesto plneho
        // HTTP requestu.
        //
        // Vstupne parametre: `uri` (Host + Port), `ct` parent cancellation.
        // Sub-timeout `diagProbeTimeoutMs` (default 5s) ohranicuje TCP connect
        // a TLS handshake spolu.
        // Kroky:
        //   1. TCP connect (silent timeout) - skip ked firewall drops SYN.
        //   2. TLS handshake - probe = jednoducha reachability; zlyhanie
        //      autentifikacie (aj cert) sa povazuje za dosiahnutelny server.
        private async Task<bool> TlsHandshakeAsync(Uri uri, CancellationToken ct)
        {
            // A single budget covers the TCP connect and the handshake together. For example, with
            // 5000 ms and a connect that takes 3000 ms, the handshake has about 2000 ms left.
            int timeoutMs = GetTimeoutMs();
            using (var tcp = new TcpClient())
            {
                // Bound CancellationToken: explicit CancelAfter na sub-timeout.
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    linked.CancelAfter(timeoutMs);
                    try
                    {
                        // This ConnectAsync takes no token, so on timeout it is abandoned rather
                        // than cancelled. Disposing tcp on return closes the socket.
                        var connectTask = tcp.ConnectAsync(uri.Host, uri.Port);
                        var winner = await Task.WhenAny(
                            connectTask,
                            Task.Delay(timeoutMs, linked.Token)).ConfigureAwait(false);
                        // The delay task finishes on the timeout or on cancellation of either
                        // token, and in both cases the result is false here.
                        if (winner != connectTask || !tcp.Connected)
                        {
                            _log.Debug("probe tcp-timeout host={0}:{1}", uri.Host, uri.Port);
                            return false;
                        }
                        // Awaiting the finished connect rethrows a refused or failed connect into
                        // the catch below.
                        await connectTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        _log.Debug(ex, "probe tcp-fail host={0}:{1}", uri.Host, uri.Port);
                        return false;
                    }

                    // Because leaveInnerStreamOpen is false, disposing ssl also closes the network
                    // stream.
                    using (var ssl = new SslStream(tcp.GetStream(), false))
                    {
                        try
                        {
                            // SNI hostname musi byt uri.Host (DNS name).
                            var handshake = ssl.AuthenticateAsClientAsync(uri.Host);
                            // A delay of Timeout.Infinite completes only when the linked token is
                            // cancelled, so this race ends either with the handshake or with the
                            // remaining budget running out.
                            if (await Task.WhenAny(handshake, Task.Delay(Timeout.Infinite, linked.Token)).ConfigureAwait(false) != handshake)
                            {
                                // This separates caller cancellation, which throws, from the
                                // sub-timeout, which returns false.
                                ct.ThrowIfCancellationRequested();
                                _log.Debug("probe tls-timeout host={0}", uri.Host);
                                return false;
                            }
                            await handshake.ConfigureAwait(false);
                            return true;
                        }
                        catch (System.Security.Authentication.AuthenticationException ex)
                        {
                            // TLS alert odpoved alebo cert chain fail - server je reachable.
                            _log.Debug(ex, "probe tls-alert host={0} (treated as reachable)", uri.Host);
                            return true;
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            throw;
                        }
                        catch (IOException ex)
                        {
                            // A connection reset or closed during the handshake counts as
                            // unreachable, unlike an authentication failure.
                            _log.Debug(ex, "probe tls-io host={0}", uri.Host);
                            return false;
                        }
                        catch (Exception ex)
                        {
                            _log.Debug(ex, "probe tls-fail host={0}", uri.Host);
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ResponseHeadersRead stops after the headers. The response is never inspected, so any
        /// status, including 404 or 500, returns true.
        /// </summary>
        private async Task<bool> HttpHeadAsync(string url, CancellationToken ct)
        {
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Head, url))
                using (var resp = await _client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    return true;
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return false;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (HttpRequestException ex) when (ex.InnerException is WebException we)
            {
                _log.Debug(ex, "probe http error url={0} status={1}", url, we.Status);
                return false;
            }
            catch (Exception ex)
            {
                _log.Debug(ex, "probe failed url={0}", url);
                return false;
            }
        }
    }
}
