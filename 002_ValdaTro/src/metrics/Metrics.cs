using App.Metrics;
using App.Metrics.Formatters.Ascii;
using System;
using System.Linq;
using App.Metrics.Formatters.Graphite;
using System.Configuration;

namespace ValdaTro
{
    public static class Metrics
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("Metrics");

        private static readonly object _identityLock = new object();

        public static IMetrics M
        {
            get { return _m; }
            private set { _m = value; }
        }
        
        private static volatile IMetrics? _m;
        private static App.Metrics.IMetricsRoot? _metricsRoot;
        private static App.Metrics.Scheduling.AppMetricsTaskScheduler? _scheduler;

        private static string? _lastOrg;
        private static string? _lastIdzpr;

        private const string RegistryKeyPath = @"SOFTWARE\TalvatixEZdravie";
        private const string RegistryValueOrg = "LastOrg";
        private const string RegistryValueIdzpr = "LastIdzpr";

        /// <summary>
        /// Returns formatted identity label for diagnostics "org/idzpr" or null if not yet established.
        /// </summary>
        public static string? GetLastIdentityLabel()
        {
            // If only one half of the identity is known, the other is shown as "?". For example,
            // org "A" with no idzpr gives "A/?".
            lock (_identityLock)
            {
                if (string.IsNullOrEmpty(_lastOrg) && string.IsNullOrEmpty(_lastIdzpr))
                    return null;
                return (_lastOrg ?? "?") + "/" + (_lastIdzpr ?? "?");
            }
        }

        /// <summary>
        /// Empty or "unknown" values are ignored, so a partial identity never replaces a full one.
        /// </summary>
        public static void UpdateLastIdentity(string org, string idzpr)
        {
            if (string.IsNullOrEmpty(org) || org == "unknown")
                return;
            if (string.IsNullOrEmpty(idzpr) || idzpr == "unknown")
                return;

            lock (_identityLock)
            {
                // The registry is written only when the identity changes. The write happens under
                // the lock so concurrent updates cannot interleave.
                if (_lastOrg == org && _lastIdzpr == idzpr)
                    return;
                _lastOrg = org;
                _lastIdzpr = idzpr;
                SaveIdentityToRegistry(org, idzpr);
            }
        }

        /// <summary>
        /// Restores the last identity from the current user's registry, so heartbeats after a
        /// restart carry org and idzpr tags. Both values must be present, or neither is used.
        /// </summary>
        private static void LoadIdentityFromRegistry()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    if (key == null)
                        return;
                    var org = key.GetValue(RegistryValueOrg) as string;
                    var idzpr = key.GetValue(RegistryValueIdzpr) as string;
                    if (!string.IsNullOrEmpty(org) && !string.IsNullOrEmpty(idzpr))
                    {
                        _lastOrg = org;
                        _lastIdzpr = idzpr;
                        logger.Debug("Loaded identity from registry: org={0}, idzpr={1}", org, idzpr);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to load identity from registry");
            }
        }

        /// <summary>
        /// Registry errors are logged and swallowed, so identity tracking never fails the caller.
        /// </summary>
        private static void SaveIdentityToRegistry(string org, string idzpr)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
                {
                    if (key == null)
                        return;
                    key.SetValue(RegistryValueOrg, org, Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue(RegistryValueIdzpr, idzpr, Microsoft.Win32.RegistryValueKind.String);
                    logger.Debug("Saved identity to registry: org={0}, idzpr={1}", org, idzpr);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "Failed to save identity to registry");
            }
        }

        private const string GraphiteServerEnvVar = "EZDRAVIE_GRAPHITE_SERVER";
        private const string GraphiteIntervalEnvVar = "EZDRAVIE_GRAPHITE_INTERVAL";
        private const string GraphiteServerConfigKey = "GraphiteServer";
        private const string GraphiteIntervalConfigKey = "GraphiteIntervalSeconds";
        private static string? _graphiteServer;
        private static string? _appVersion;

        private static string GetGraphiteServer()
        {
            // 1. ENV variable
            var envValue = Environment.GetEnvironmentVariable(GraphiteServerEnvVar);
            if (!string.IsNullOrWhiteSpace(envValue)) return envValue;

            // 2. appSettings (from app.config)
            var configValue = ConfigurationManager.AppSettings[GraphiteServerConfigKey];
            if (!string.IsNullOrWhiteSpace(configValue)) return configValue;

            // 3. Default
            return "net.tcp://telemetry.example:32003";
        }

        /// <summary>
        /// A value that does not parse as an integer falls through to the next source. For example,
        /// an environment value "abc" leads to the app setting or to 20.
        /// </summary>
        private static int GetGraphiteIntervalSeconds()
        {
            // 1. ENV variable
            var envValue = Environment.GetEnvironmentVariable(GraphiteIntervalEnvVar);
            if (!string.IsNullOrWhiteSpace(envValue) && int.TryParse(envValue, out int envResult))
                return envResult;

            // 2. appSettings (from app.config)
            var configValue = ConfigurationManager.AppSettings[GraphiteIntervalConfigKey];
            if (!string.IsNullOrWhiteSpace(configValue) && int.TryParse(configValue, out int configResult))
                return configResult;

            // 3. Default
            return 20;
        }

        public static void Init(bool enable = true)
        {
            // The identity is loaded before the scheduler starts, so the first heartbeat can
            // already be tagged.
            LoadIdentityFromRegistry();
            try
            {
                _appVersion = System.Reflection.Assembly.GetEntryAssembly()
                    ?.GetName().Version.ToString()
                    ?? System.Reflection.Assembly.GetExecutingAssembly()
                        .GetName().Version.ToString();
            }
            catch { _appVersion = "0.0.0.0"; }
            _graphiteServer = GetGraphiteServer();
            int intervalSeconds = GetGraphiteIntervalSeconds();

            // Remote reporting control
            if (enable)
            {
                // Remote control is started only when metrics are enabled. Otherwise IsAllowed
                // stays at its initial value.
                MetricsControl.Init();
            }

            #pragma warning disable CS8603 // Possible null reference return.
            M = _metricsRoot = new MetricsBuilder()
                .Configuration.Configure(options =>
                {
                    options.AddAppTag();
                    options.Enabled = enable;
                    options.ReportingEnabled = enable;
                })
                .OutputEnvInfo.AsPlainText()
                .OutputMetrics.AsPlainText()
                .SampleWith.ForwardDecaying()
                .TimeWith.StopwatchClock()
                .Report.ToGraphite(_graphiteServer, TimeSpan.FromSeconds(intervalSeconds))
                .Build();
            #pragma warning restore CS8603

            if (enable)
            {
                // Each tick sends a heartbeat, runs the reporters, then resets the metrics. Each
                // report therefore covers only values recorded since the previous tick.
                _scheduler = new App.Metrics.Scheduling.AppMetricsTaskScheduler(
                    TimeSpan.FromSeconds(intervalSeconds),
                    async () =>
                    {
                        try
                        {
                            // A local copy is taken so a concurrent Shutdown that nulls the field
                            // does not affect this tick.
                            var root = _metricsRoot;
                            if (root == null) return;
                            
                            // Check if remote control has disabled reporting
                            if (!MetricsControl.IsAllowed) return;

                            // The gauge value is the current Unix time in seconds, so a stale
                            // heartbeat shows how long ago the client last reported.
                            var unixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            
                            string? currentOrg;
                            string? currentIdzpr;
                            lock (_identityLock)
                            {
                                currentOrg = _lastOrg;
                                currentIdzpr = _lastIdzpr;
                            }

                            // The org and idzpr tags are added only when both halves of the
                            // identity are known. Otherwise only the version is tagged.
                            if (!string.IsNullOrEmpty(currentOrg) && !string.IsNullOrEmpty(currentIdzpr))
                            {
                                var hbTags = new App.Metrics.MetricTags(
                                    new[] { "org", "idzpr", "version" },
                                    new[] { currentOrg, currentIdzpr, _appVersion! });
                                root.Measure.Gauge.SetValue(
                                    MetricsRegistry.App.Heartbeat,
                                    hbTags,
                                    unixTime);
                            }
                            else
                            {
                                var hbTags = new App.Metrics.MetricTags(
                                    new[] { "version" },
                                    new[] { _appVersion! });
                                root.Measure.Gauge.SetValue(
                                    MetricsRegistry.App.Heartbeat,
                                    hbTags,
                                    unixTime);
                            }

                            await System.Threading.Tasks.Task.WhenAll(
                                root.ReportRunner.RunAllAsync());
                            root.Manage.Reset();
                        }
                        catch (Exception)
                        {
                        
                        }
                    });

                _scheduler.Start();

                
            }
        }

        public static void Shutdown()
        {
            // The order matters here. The control loop is stopped first, then the scheduler is
            // disposed so no new tick starts, then one final flush runs.
            try
            {
                logger.Info("Shutting down metrics system...");
                
                // Stop control loop first
                MetricsControl.Shutdown();

                _scheduler?.Dispose();
                _scheduler = null;

                if (_metricsRoot != null)
                {
                    // The flush waits at most 5 seconds, so shutdown cannot hang on an unreachable
                    // Graphite server.
                    var flushed = System.Threading.Tasks.Task
                        .WhenAll(_metricsRoot.ReportRunner.RunAllAsync())
                        .Wait(TimeSpan.FromSeconds(5));

                    if (!flushed)
                        logger.Warn("Metrics flush timed out after 5 seconds");
                    else
                        logger.Info("Metrics flushed successfully");
                }

                _metricsRoot = null;
                M = null!;
                
                logger.Info("Metrics system shut down");
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error during metrics shutdown");
            }
        }
    }

    public static class MetricsTrace
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("MetricsTrace");

        /// <summary>
        /// With Conditional, calls to these methods, including argument evaluation, are removed at
        /// compile time unless METRICS_TRACE is defined.
        /// </summary>
        [System.Diagnostics.Conditional("METRICS_TRACE")]
        public static void RecordingTimer(string context, string name, 
            App.Metrics.MetricTags tags)
        {
            logger.Debug("METRIC TIMER START: {0}.{1} tags=[{2}]", 
                context, name, FormatTags(tags));
        }

        [System.Diagnostics.Conditional("METRICS_TRACE")]
        public static void TimerDisposed(string context, string name, 
            App.Metrics.MetricTags tags, long elapsedMs)
        {
            logger.Debug("METRIC TIMER END: {0}.{1} tags=[{2}] duration={3}ms", 
                context, name, FormatTags(tags), elapsedMs);
        }

        [System.Diagnostics.Conditional("METRICS_TRACE")]
        public static void RecordingCounter(string context, string name, 
            App.Metrics.MetricTags tags, long delta)
        {
            logger.Debug("METRIC COUNTER: {0}.{1} tags=[{2}] delta={3}", 
                context, name, FormatTags(tags), delta);
        }

        [System.Diagnostics.Conditional("METRICS_TRACE")]
        public static void RecordingHistogram(string context, string name, 
            App.Metrics.MetricTags tags, long value)
        {
            logger.Debug("METRIC HISTOGRAM: {0}.{1} tags=[{2}] value={3}", 
                context, name, FormatTags(tags), value);
        }

        [System.Diagnostics.Conditional("METRICS_TRACE")]
        public static void ReportingStarted(string destination, int intervalSeconds)
        {
            logger.Info("METRIC REPORT START: destination={0} interval={1}s", 
                destination, intervalSeconds);
        }

        [System.Diagnostics.Conditional("METRICS_TRACE")]
        public static void ReportingCompleted(string destination, bool success, 
            string error = null)
        {
            if (success)
                logger.Info("METRIC REPORT OK: destination={0}", destination);
            else
                logger.Error("METRIC REPORT FAILED: destination={0} error={1}", 
                    destination, error);
        }

        [System.Diagnostics.Conditional("METRICS_TRACE")]
        public static void LogMetricsSnapshot(App.Metrics.IMetrics metrics)
        {
            try
            {
                var snapshot = metrics.Snapshot.Get();
                var timerCount = 0;
                var counterCount = 0;
                var histogramCount = 0;
                var gaugeCount = 0;
                
                foreach (var context in snapshot.Contexts) // Iterate contexts
                {
                    timerCount += context.Timers.Count();
                    counterCount += context.Counters.Count();
                    histogramCount += context.Histograms.Count();
                    gaugeCount += context.Gauges.Count();
                    
                    foreach (var timer in context.Timers)
                    {
                        logger.Debug("SNAPSHOT TIMER: {0}.{1} count={2} mean={3:F2}ms",
                            context.Context, timer.Name,
                            timer.Value.Histogram.Count,
                            timer.Value.Histogram.Mean);
                    }

                    foreach (var counter in context.Counters)
                    {
                        logger.Debug("SNAPSHOT COUNTER: {0}.{1} count={2}",
                            context.Context, counter.Name, counter.Value.Count);
                    }

                    foreach (var histogram in context.Histograms)
                    {
                        logger.Debug("SNAPSHOT HISTOGRAM: {0}.{1} count={2} mean={3:F2}",
                            context.Context, histogram.Name,
                            histogram.Value.Count, histogram.Value.Mean);
                    }
                }
                
                logger.Info("METRIC SNAPSHOT: timers={0} counters={1} histograms={2} gauges={3}",
                    timerCount, counterCount, histogramCount, gaugeCount);
            }
            catch (Exception ex)
            {
                logger.Warn("Failed to log metrics snapshot: {0}", ex.Message);
            }
        }

        /// <summary>
        /// For example, keys org and version with values A and 1.0 give "org=A,version=1.0".
        /// </summary>
        private static string FormatTags(App.Metrics.MetricTags tags)
        {
            if (tags.Count == 0) return "";
            var parts = new string[tags.Count];
            for (int i = 0; i < tags.Count; i++)
                parts[i] = tags.Keys[i] + "=" + tags.Values[i];
            return string.Join(",", parts);
        }
    }
}
