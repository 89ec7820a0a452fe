using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace eZdravieServer.HealthCheck
{
    // Runs the registry periodically and keeps the last batch of results for the Info form.
    // ResultsChanged fires on a thread-pool thread after every run.
    public sealed class HealthCheckMonitor : IDisposable
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(60);

        private readonly HealthCheckRegistry _registry;
        private readonly TimeSpan _interval;
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly object _lock = new object();
        private Timer _timer;
        private Task _running;

        public HealthCheckMonitor(HealthCheckRegistry registry, TimeSpan? interval = null)
        {
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _interval = interval ?? DefaultInterval;
        }

        // Null until the first run completes.
        public IReadOnlyList<HealthCheckResult> LastResults { get; private set; }

        public event EventHandler ResultsChanged;

        public void Start()
        {
            // A due time of zero runs the first check immediately. Ticks do not wait for each
            // other; a tick that fires during a run joins that run through RefreshNowAsync.
            _timer = new Timer(_ => { _ = RefreshNowAsync(); }, null, TimeSpan.Zero, _interval);
        }

        // Starts a run, or joins the one already in flight.
        public Task RefreshNowAsync()
        {
            // The lock makes the check and the start one step, so concurrent callers share a
            // single run.
            lock (_lock)
            {
                if (_running == null || _running.IsCompleted)
                    _running = RunAsync();
                return _running;
            }
        }

        private async Task RunAsync()
        {
            try
            {
                // LastResults is replaced only on success. After a failure or cancellation the
                // previous batch stays, and ResultsChanged does not fire.
                LastResults = await _registry.RefreshAsync(_cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                _log.Error(ex, "HealthCheckMonitor run failed");
                return;
            }
            ResultsChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            _timer?.Dispose();
            // Cancels a run in flight. That run ends quietly, without raising ResultsChanged.
            _cts.Cancel();
        }
    }
}
