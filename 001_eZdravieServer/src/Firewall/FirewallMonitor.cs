/*
 * Keeps the most recent firewall diagnostics result and reports each new one to subscribers.
 * Network address changes re-arm a one-shot timer, so a burst of changes leads to a single
 * RefreshAsync after the debounce delay, and Start arms the same timer for a first run after 500
 * ms. RefreshAsync cancels any earlier run through a shared CancellationTokenSource and emits
 * metrics. ApplyNewResult then swaps the stored result under _stateLock and raises ResultChanged,
 * marshalled through the ISynchronizeInvoke when one is given. ApplyFixAsync runs the setup reset
 * followed by a refresh, and Dispose stops the timer and cancels the current run.
 */
using NLog;
using ValdaTro;
using ValdaTro.Firewall;
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace GalsaNia.Firewall
{
    /// <summary>
    /// Runs <see cref="FirewallDiagnostics"/> and exposes the latest result + a
    /// transition event.
    ///
    /// Listens for <c>NetworkChange.NetworkAddressChanged</c> and re-runs the diagnostics
    /// after a debounce delay.
    /// </summary>
    public sealed class FirewallMonitor : IDisposable
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        private readonly FirewallDiagnostics _diag;
        private readonly FirewallSetup _setup;
        private readonly System.ComponentModel.ISynchronizeInvoke _ui;
        private readonly int _debounceMs;
        private readonly Timer _netChangeTimer;
        /// <summary>
        /// Token source of the newest run; it is read and replaced only under _stateLock, so each
        /// new refresh can cancel the one it supersedes.
        /// </summary>
        private CancellationTokenSource _runningCts;
        private readonly object _stateLock = new object();
        /// <summary>
        /// Stays null until the first run completes; _firstRunDone then marks later results as not
        /// the first, which drives the balloon rule.
        /// </summary>
        private DiagnosticsResult _lastResult;
        private bool _firstRunDone;
        /// <summary>
        /// Volatile so the network-change handler, running on another thread, sees the write from
        /// Dispose without taking the lock.
        /// </summary>
        private volatile bool _disposed;

        public DiagnosticsResult LastResult
        {
            // Null until a diagnostics run has completed; the lock pairs with the write in
            // ApplyNewResult.
            get { lock (_stateLock) return _lastResult; }
        }

        /// <summary>Fires on UI thread after every diagnostics run.</summary>
        public event EventHandler<TransitionEventArgs> ResultChanged;

        /// <summary>
        /// The timer is created disarmed, with both times Infinite, so nothing runs until Start
        /// arms it.
        /// </summary>
        public FirewallMonitor(
            FirewallDiagnostics diag,
            FirewallSetup setup,
            System.ComponentModel.ISynchronizeInvoke ui,
            int debounceMs = 3000)
        {
            _diag = diag;
            _setup = setup;
            _ui = ui;
            _debounceMs = debounceMs;
            // Timer fires on threadpool; we invokeRequired-marshal inside the handler.
            _netChangeTimer = new Timer(OnDebounceFired, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start()
        {
            // Subscribing before arming means a change during the 500 ms wait just pushes the
            // timer out to the debounce delay instead of causing a second run.
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            // Trigger a first run shortly after start.
            _netChangeTimer.Change(500, Timeout.Infinite);
        }

        /// <summary>Cancels any in-flight run and starts a new one.</summary>
        public async Task<DiagnosticsResult> RefreshAsync(CancellationToken ct)
        {
            CancellationTokenSource newCts;
            CancellationTokenSource oldCts;
            // The swap happens under the lock so concurrent refreshes each cancel the source they
            // replaced; the linked source ends either by the caller's token or by the next
            // refresh.
            lock (_stateLock)
            {
                oldCts = _runningCts;
                _runningCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                newCts = _runningCts;
            }
            // Cancel and Dispose run outside the lock; once RunAsync throws
            // OperationCanceledException for the cancelled token, that older run skips
            // ApplyNewResult.
            try { oldCts?.Cancel(); } catch { /* old run finishing; ignore */ }
            try { oldCts?.Dispose(); } catch { }

            try
            {
                var sw = Stopwatch.StartNew();
                var next = await _diag.RunAsync(newCts.Token).ConfigureAwait(false);
                sw.Stop();

                // Emit metrics — tags kept low-cardinality (recommendation kind enum
                // name + product kind enum name). No error messages, no path, no PID.
                try
                {
                    // Metrics.M may be null, and then nothing is recorded; any failure here is
                    // only logged at Debug, so metrics never keep the result from being applied. A
                    // null Product is tagged "Unknown".
                    var m = Metrics.M;
                    if (m != null)
                    {
                        m.Measure.Counter.Increment(
                            MetricsRegistry.Firewall.Runs,
                            new App.Metrics.MetricTags(
                                new[] { "recommendation", "firewall_product" },
                                new[] { next.Recommendation.ToString(), next.Product?.Kind.ToString() ?? "Unknown" }));
                        m.Measure.Histogram.Update(
                            MetricsRegistry.Firewall.DurationMs,
                            sw.ElapsedMilliseconds);
                    }
                }
                catch (Exception ex) { _log.Debug(ex, "FirewallMetrics emit"); }

                ApplyNewResult(next);
                return next;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown without an error log, since a superseded or
                // caller-cancelled run is expected.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and rethrown, leaving LastResult unchanged.
                _log.Error(ex, "FirewallMonitor.RefreshAsync");
                throw;
            }
        }

        /// <summary>UAC-elevated fw-setup reset. Triggers a Refresh() at the end.</summary>
        public async Task<SetupOutcome> ApplyFixAsync(CancellationToken ct)
        {
            var outcome = await _setup.ApplyResetAsync(ct).ConfigureAwait(false);
            // A reason other than Ok is logged with the exit code and stderr tail, but the outcome
            // is still returned rather than thrown.
            if (outcome.Reason != SetupReason.Ok)
                _log.Warn("fw-setup failed: {0} (exit {1}) {2}", outcome.Reason, outcome.ExitCode, outcome.RawStderrTail);

            try
            {
                var m = Metrics.M;
                if (m != null)
                {
                    // UserCancelledUac is tested first, so a UAC denial is tagged uac_denied
                    // whatever Reason says; every reason other than Ok and TalvatixCmdNotFound
                    // collapses to "error".
                    var outcomeTag = outcome.UserCancelledUac ? "uac_denied"
                        : outcome.Reason == SetupReason.TalvatixCmdNotFound ? "talvatix_cmd_missing"
                        : outcome.Reason == SetupReason.Ok ? "success" : "error";
                    m.Measure.Counter.Increment(
                        MetricsRegistry.Firewall.ApplyAttempts,
                        new App.Metrics.MetricTags(new[] { "outcome" }, new[] { outcomeTag }));
                }
            }
            catch (Exception ex) { _log.Debug(ex, "FirewallMetrics apply emit"); }
            try
            {
                // The refresh uses the same token, and its failure or cancellation is swallowed,
                // so the reset outcome is returned even when diagnostics could not be re-run.
                await RefreshAsync(ct).ConfigureAwait(false);
            }
            catch { /* refresh failure isn't fatal — caller decides */ }
            return outcome;
        }

        private void ApplyNewResult(DiagnosticsResult next)
        {
            DiagnosticsResult prev;
            bool firstRun;
            // The previous result and the first-run flag are read and the new result stored in one
            // locked step, so two results applied back to back each see the other as Previous.
            lock (_stateLock)
            {
                prev = _lastResult;
                firstRun = !_firstRunDone;
                _lastResult = next;
                _firstRunDone = true;
            }

            var args = new TransitionEventArgs
            {
                Previous = prev,
                Current = next,
                IsFirstRun = firstRun,
                ShouldShowBalloon = ShouldShowBalloon(prev, next, firstRun),
            };

            _log.Info("Firewall transition: {0} → {1} (firstRun={2}, balloon={3})",
                prev?.Recommendation, next.Recommendation, firstRun, args.ShouldShowBalloon);

            // Only real changes are counted: the first run, where prev is null, and repeats of the
            // same recommendation add nothing.
            if (prev != null && prev.Recommendation != next.Recommendation)
            {
                try
                {
                    var m = Metrics.M;
                    if (m != null)
                    {
                        m.Measure.Counter.Increment(
                            MetricsRegistry.Firewall.Transitions,
                            new App.Metrics.MetricTags(
                                new[] { "from", "to" },
                                new[] { prev.Recommendation.ToString(), next.Recommendation.ToString() }));
                    }
                }
                catch (Exception ex) { _log.Debug(ex, "FirewallMetrics transitions emit"); }
            }

            RaiseOnUiThread(args);
        }

        /// <summary>
        /// No balloon when the app identity is already accepted. On the first run a balloon
        /// is shown unless everything is Ok; afterwards only when the recommendation changed.
        /// </summary>
        public static bool ShouldShowBalloon(DiagnosticsResult prev, DiagnosticsResult next, bool firstRun)
        {
            // Examples: a first run with Ok gives false, and a first run with any other value
            // gives true; later, Ok followed by Ok gives false, and Ok followed by another value
            // gives true; AppIdentityAlreadyAccepted as next gives false in every case.
            if (next.Recommendation == Recommendation.AppIdentityAlreadyAccepted) return false;
            if (firstRun) return next.Recommendation != Recommendation.Ok;
            if (prev.Recommendation == next.Recommendation) return false;
            return true;
        }

        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            if (_disposed) return;
            // Each change re-arms the one-shot timer to the full delay, so with 3000 ms, changes
            // at 0, 1 and 2 s give one run at about 5 s. ObjectDisposedException is caught because
            // Dispose can release the timer after the _disposed check.
            try { _netChangeTimer.Change(_debounceMs, Timeout.Infinite); }
            catch (ObjectDisposedException) { /* disposed during shutdown */ }
        }

        private void OnDebounceFired(object _)
        {
            // Fire-and-forget.
            lock (_stateLock)
            {
                if (_disposed) return;
                // RefreshAsync installs its token source synchronously, re-entering the same lock
                // on this thread, so the cancel that Dispose later does under the lock reaches it.
                // The task is discarded; RefreshAsync logs its own errors.
                _ = RefreshAsync(CancellationToken.None);
            }
        }

        private void RaiseOnUiThread(TransitionEventArgs args)
        {
            // The handler is copied once so a concurrent unsubscribe cannot null it between check
            // and call. BeginInvoke queues the call without blocking the thread, and with no _ui,
            // or when already on that thread, the handler runs directly.
            var handler = ResultChanged;
            if (handler == null) return;
            if (_ui != null && _ui.InvokeRequired)
                _ui.BeginInvoke((Action)(() => handler(this, args)), null);
            else
                handler(this, args);
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Setting the flag first makes the network-change handler and the debounce callback
            // return early from here on.
            _disposed = true;
            try { NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged; } catch { }
            // Timer.Dispose(WaitHandle) signals once in-flight callbacks drain;
            // wait for it at most 2 s.
            try
            {
                using (var waitHandle = new System.Threading.ManualResetEvent(false))
                {
                    // The 2 s wait only happens when Dispose(WaitHandle) reports success; if it
                    // throws, the plain Dispose in the catch still releases the timer.
                    if (_netChangeTimer.Dispose(waitHandle))
                        waitHandle.WaitOne(TimeSpan.FromSeconds(2));
                }
            }
            catch
            {
                try { _netChangeTimer.Dispose(); } catch { }
            }

            lock (_stateLock)
            {
                // Cleared after cancelling so a later RefreshAsync finds no old source to cancel
                // or dispose again.
                _runningCts?.Cancel();
                _runningCts?.Dispose();
                _runningCts = null;
            }
        }
    }

    /// <summary>
    /// Filled by ApplyNewResult. Previous is null on the first run, and ShouldShowBalloon is
    /// precomputed from the same values so handlers need not repeat the rule.
    /// </summary>
    public sealed class TransitionEventArgs : EventArgs
    {
        public DiagnosticsResult Previous;
        public DiagnosticsResult Current;
        public bool IsFirstRun;
        public bool ShouldShowBalloon;
    }

    /// <summary>
    /// Built by FirewallSetup.ApplyResetAsync; ApplyFixAsync reads Reason, ExitCode, RawStderrTail
    /// and UserCancelledUac from it.
    /// </summary>
    public sealed class SetupOutcome
    {
        public bool ProcessExitedCleanly;
        public int ExitCode;
        public TalvatixCmdJsonResult Json;
        public bool UserCancelledUac;
        public string RawStderrTail;
        public SetupReason Reason;
    }
}
