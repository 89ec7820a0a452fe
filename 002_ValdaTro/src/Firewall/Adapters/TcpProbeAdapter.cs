/*
 * Times a single TCP connect to an IP and port and reports the result as a ProbeOutcome. The
 * connect races against a token that fires on the timeout or on caller cancellation. The outcome
 * is Pass, or Fail with reason "timeout", "socket_<error>" or "exception", and caller cancellation
 * propagates as an exception.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace ValdaTro.Firewall.Adapters
{
    // Raw TCP connection na lokalne IP + konkretny port. AddressFamily
    // vyberieme podla typu IP, inak SocketException 10047 (EAFNOSUPPORT).
    public sealed class TcpProbeAdapter : IProbeAdapter
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        public async Task<ProbeOutcome> TcpConnectAsync(IPAddress ip, int port, TimeSpan timeout, CancellationToken ct)
        {
            // The stopwatch starts before the socket is created, so Duration includes socket
            // setup.
            var sw = Stopwatch.StartNew();
            // The socket is created for the IP's own address family.
            using (var client = new TcpClient(ip.AddressFamily))
            using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeoutCts.CancelAfter(timeout);
                try
                {
                    var connectTask = client.ConnectAsync(ip, port);
                    var winner = await Task.WhenAny(connectTask,
                        Task.Delay(Timeout.Infinite, timeoutCts.Token)).ConfigureAwait(false);
                    if (winner != connectTask)
                    {
                        // If the caller cancelled, this throws. Otherwise the timeout expired.
                        ct.ThrowIfCancellationRequested();
                        sw.Stop();
                        return new ProbeOutcome { AttemptedIp = ip, Port = port, Kind = ProbeKind.Fail, FailureReason = "timeout", Duration = sw.Elapsed };
                    }
                    // Awaiting the finished connect rethrows its failure into the catches below.
                    await connectTask.ConfigureAwait(false);
                    sw.Stop();
                    return new ProbeOutcome { AttemptedIp = ip, Port = port, Kind = ProbeKind.Pass, Duration = sw.Elapsed };
                }
                catch (SocketException sex)
                {
                    sw.Stop();
                    return new ProbeOutcome {
                        AttemptedIp = ip, Port = port, Kind = ProbeKind.Fail,
                        FailureReason = "socket_" + sex.SocketErrorCode.ToString().ToLowerInvariant(),
                        Duration = sw.Elapsed
                    };
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    _log.Warn(ex, "TcpProbeAdapter unexpected");
                    sw.Stop();
                    return new ProbeOutcome { AttemptedIp = ip, Port = port, Kind = ProbeKind.Fail, FailureReason = "exception", Duration = sw.Elapsed };
                }
            }
        }
    }
}
