using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace eZdravieServer.HealthCheck
{
    // One status surface for "is everything OK?". The registry holds a list of probe closures,
    // each producing a single HealthCheckResult, and runs them all in parallel with a shared
    // per-probe timeout.
    //
    // The registry rethrows cancellation only when the caller cancelled, and surfaces timeouts
    // and other failures as a red Error row so a single bad probe cannot blank the whole grid.
    public sealed class HealthCheckRegistry
    {
        public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(8);

        private readonly IReadOnlyList<Func<CancellationToken, Task<HealthCheckResult>>> _probes;

        public HealthCheckRegistry(IEnumerable<Func<CancellationToken, Task<HealthCheckResult>>> probes)
        {
            if (probes == null) throw new ArgumentNullException(nameof(probes));
            // Copied, so later changes to the caller's collection do not affect the registry.
            _probes = new List<Func<CancellationToken, Task<HealthCheckResult>>>(probes);
        }

        public async Task<IReadOnlyList<HealthCheckResult>> RefreshAsync(CancellationToken ct)
        {
            var tasks = new List<Task<HealthCheckResult>>(_probes.Count);
            foreach (var probe in _probes)
            {
                tasks.Add(RunOneAsync(probe, ct));
            }
            // WhenAll returns results in probe order. If the caller cancels, the rethrown
            // cancellation makes this await throw instead of returning a partial list.
            return await Task.WhenAll(tasks);
        }

        private static async Task<HealthCheckResult> RunOneAsync(
            Func<CancellationToken, Task<HealthCheckResult>> probe, CancellationToken ct)
        {
            // Linked CTS so the per-probe timeout and the caller's cancel both reach the probe.
            using (var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The 8 s limit counts from here, so it includes the time before Task.Run actually
                // starts the probe.
                probeCts.CancelAfter(ProbeTimeout);
                try
                {
                    // Probes need not be cooperative, so race the probe against a timeout task
                    // that completes when the linked token fires; if the probe wins we await it
                    // for its result, otherwise we synthesise a timeout row and move on.
                    var probeTask   = Task.Run(() => probe(probeCts.Token));
                    // An infinite delay that completes only, as cancelled, when the timeout or the
                    // caller's token fires.
                    var timeoutTask = Task.Delay(Timeout.InfiniteTimeSpan, probeCts.Token);
                    var first = await Task.WhenAny(probeTask, timeoutTask).ConfigureAwait(false);
                    if (first == probeTask)
                    {
                        // A probe that observes the token and throws OperationCanceledException
                        // lands in the catches below. It is rethrown for a caller cancel and
                        // becomes a timeout row otherwise.
                        return await probeTask.ConfigureAwait(false);
                    }
                    // Awaiting the cancelled delay throws, and the filtered catch rethrows it. On
                    // a plain timeout this is skipped and a row is returned.
                    if (ct.IsCancellationRequested) { await timeoutTask.ConfigureAwait(false); }
                    return new HealthCheckResult("(probe timeout)", HealthCheckSeverity.Error,
                        $"probe exceeded {ProbeTimeout.TotalSeconds:0}s");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;  // caller cancelled — propagate so RefreshAsync bails
                }
                catch (OperationCanceledException)
                {
                    return new HealthCheckResult("(probe timeout)", HealthCheckSeverity.Error,
                        $"probe exceeded {ProbeTimeout.TotalSeconds:0}s");
                }
                catch (Exception ex)
                {
                    // Don't throw — one broken probe shouldn't widen the failure to the whole grid.
                    return new HealthCheckResult("(probe error)", HealthCheckSeverity.Error, ex.Message);
                }
            }
        }
    }

}
