using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using eZdravieServer.HealthCheck;
using ValdaTro;
using Xunit;

namespace Tests.HealthCheck
{
    public class HealthCheckTests
    {
        /// <summary>
        /// Hangs ignores the token it receives, so only the registry's own timeout or the caller's
        /// token can end the wait.
        /// </summary>
        private static Func<CancellationToken, Task<HealthCheckResult>> Hangs
            => async ct => { await Task.Delay(Timeout.Infinite, CancellationToken.None); return null; };

        [Fact]
        public void Registry_TurnsTimeoutsAndErrorsIntoErrorRows_AndPropagatesCallerCancel()
        {
            // One row comes back per probe, in probe order, whatever the probe did.
            var registry = new HealthCheckRegistry(new Func<CancellationToken, Task<HealthCheckResult>>[]
            {
                ct => Task.FromResult(new HealthCheckResult("NCZI", HealthCheckSeverity.Ok, "ok")),
                ct => throw new InvalidOperationException("reader gone"),
                Hangs,
                ct => { Thread.Sleep(12000); return Task.FromResult(new HealthCheckResult("WMI", HealthCheckSeverity.Ok, "")); },
            });
            // The fourth probe sleeps 12 s before it even returns a task, yet it still has to be
            // reported as a timeout. The registry's timeout must therefore be shorter than that
            // and also cover probes that block synchronously.
            var rows = registry.RefreshAsync(CancellationToken.None).Result;

            Assert.Equal("NCZI", rows[0].Label);
            Assert.Equal(("(probe error)", HealthCheckSeverity.Error, "reader gone"), (rows[1].Label, rows[1].Severity, rows[1].Detail));
            Assert.Equal(("(probe timeout)", HealthCheckSeverity.Error), (rows[2].Label, rows[2].Severity));
            Assert.Equal("(probe timeout)", rows[3].Label);   // blokuje ešte pred prvým await
            Assert.Equal(HealthCheckSeverity.Error, HealthCheckResult.Worst(rows));

            // A cancel from the caller does not become a row. RefreshAsync fails with
            // OperationCanceledException, which Wait wraps in AggregateException.
            var cts = new CancellationTokenSource(100);
            var ex = Assert.Throws<AggregateException>(() => new HealthCheckRegistry(new[] { Hangs }).RefreshAsync(cts.Token).Wait());
            Assert.IsAssignableFrom<OperationCanceledException>(ex.InnerException);
        }

        [Fact]
        public void NcziState_HttpsEndpointSilentInTheHandshake_IsUnreachableWithinTheProbeTimeout()
        {
            // spojenie TCP sa prijme (backlog), na TLS handshake nikto neodpovie
            var silent = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port. Accept is never called, so the connection
            // waits in the backlog and the TLS handshake gets no answer.
            silent.Start();
            string url = "https://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/nczi";
            // Both endpoints point to the same silent listener. The variables are process-wide and
            // are cleared in finally.
            Environment.SetEnvironmentVariable("EZDRAVIE_NCZI_ESB_URL", url);
            Environment.SetEnvironmentVariable("EZDRAVIE_NCZI_IAM_URL", url);
            try
            {
                var state = new NcziDiagImpl().State(new None(), null);
                Assert.True(state.Wait(20000));   // sonda má 5 s (diagProbeTimeoutMs)
                Assert.False(state.Result.Esb || state.Result.Iam);
            }
            finally
            {
                Environment.SetEnvironmentVariable("EZDRAVIE_NCZI_ESB_URL", null);
                Environment.SetEnvironmentVariable("EZDRAVIE_NCZI_IAM_URL", null);
                silent.Stop();
            }
        }

        [Fact]
        public void Monitor_KeepsLastResults_AndRendererShowsSeverityAndAction()
        {
            // The label and detail contain <, > and &, so the test can check that the renderer
            // encodes them.
            var registry = new HealthCheckRegistry(new Func<CancellationToken, Task<HealthCheckResult>>[]
            {
                ct => Task.FromResult(new HealthCheckResult("HTTPS <REST>", HealthCheckSeverity.Error, "port 59153 & co",
                    "ezs://fw-fix", "Fix")),
                ct => Task.FromResult(new HealthCheckResult("Firewall", HealthCheckSeverity.Warn, "ESET")),
            });
            using (var monitor = new HealthCheckMonitor(registry))
            {
                int changed = 0;
                monitor.ResultsChanged += (s, e) => changed++;
                Assert.Null(monitor.LastResults);
                monitor.RefreshNowAsync().Wait();

                // LastResults stays null until the first refresh, and that refresh raises
                // ResultsChanged exactly once.
                Assert.Equal(1, changed);
                Assert.Equal(2, monitor.LastResults.Count);
                var html = HealthCheckHtmlRenderer.Render(monitor.LastResults);
                Assert.Contains("<th>HTTPS &lt;REST&gt;</th>", html);
                Assert.Contains("color:#CF222E;font-weight:600'>✕</span> port 59153 &amp; co", html);
                Assert.Contains("<a href=\"ezs://fw-fix\">Fix</a>", html);
                Assert.Contains("color:#9A6700;font-weight:600'>⚠</span> ESET</td>", html);
            }
        }
    }
}
