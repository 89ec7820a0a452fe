using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Configuration;

namespace ValdaTro
{
    public static class MetricsControl
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("MetricsControl");
        /// <summary>
        /// One shared client is used, and each check is cut off after 15 seconds.
        /// </summary>
        private static readonly System.Net.Http.HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        
        private static CancellationTokenSource? _cts;
        /// <summary>
        /// Reporting starts disallowed and stays so until a check succeeds or remote control is
        /// switched off in configuration.
        /// </summary>
        private static volatile bool _isAllowed = false;
        private static string? _configUrl;
        
        // Default interval in minutes
        private static int _nextCheckIntervalMinutes = DefaultIntervalMinutes; 
        private const int DefaultIntervalMinutes = 60;
        private const int MinIntervalMinutes = 1;
        private const int RetryIntervalMinutes = 5;
        private const int MaxFailures = 3;
        
        private const string DefaultConfigUrl = "https://telemetry.example/cfg.txt";
        
        private static int _failureCount = 0;
        private static readonly Random _random = new Random();

        public static bool IsAllowed => _isAllowed;

        /// <summary>
        /// An empty or missing value uses DefaultConfigUrl. "OFF", "DISABLED" or "FALSE" in any
        /// case skip the remote loop and allow reporting.
        /// </summary>
        public static void Init()
        {
            // Priority: ENV > AppSettings > Default
            string? envUrl = Environment.GetEnvironmentVariable("EZDRAVIE_METRICS_CONFIG_URL");
            if (string.IsNullOrEmpty(envUrl))
            {
                envUrl = ConfigurationManager.AppSettings["MetricsConfigUrl"];
            }

            // Allow disabling remote control via "OFF" value
            if (!string.IsNullOrEmpty(envUrl) && 
                (envUrl.Equals("OFF", StringComparison.OrdinalIgnoreCase) || 
                 envUrl.Equals("DISABLED", StringComparison.OrdinalIgnoreCase) ||
                 envUrl.Equals("FALSE", StringComparison.OrdinalIgnoreCase)))
            {
                // Fail-open: If control explicitly disabled, allow reporting (to local graphite)
                logger.Info("MetricsControl: Remote control explicitly disabled by configuration. Reporting allowed locally.");
                _isAllowed = true;
                return;
            }

            _configUrl = string.IsNullOrEmpty(envUrl) ? DefaultConfigUrl : envUrl;
            logger.Info($"MetricsControl: Initialized with URL: {_configUrl}");

            _cts = new CancellationTokenSource();
            // The loop runs in the background and is stopped only through _cts.
            _ = Task.Run(() => ControlLoop(_cts.Token));
        }

        public static void Shutdown()
        {
            _cts?.Cancel();
        }

        private static async Task ControlLoop(CancellationToken token)
        {
            // Initial jitter before first check
            await Task.Delay(_random.Next(500, 5000), token);

            while (!token.IsCancellationRequested)
            {
                bool checkSuccess = false;
                
                try
                {
                    await CheckConfiguration();
                    checkSuccess = true;
                    // Only consecutive failures count toward MaxFailures.
                    _failureCount = 0; // Reset failure count on success
                }
                catch (Exception ex)
                {
                    _failureCount++;
                    // "Fail-safe": Default is disabled. If network fails repeatedly, we must disable.
                    logger.Debug(ex, $"MetricsControl: Check failed (Attempt {_failureCount}). Target: {_configUrl}");
                    
                    // After 3 consecutive failures reporting is disabled. Earlier failures keep
                    // the last known state.
                    if (_failureCount >= MaxFailures)
                    {
                        if (_isAllowed)
                        {
                            logger.Error("MetricsControl: Too many consecutive failures. Disabling metrics reporting for safety.");
                            _isAllowed = false;
                        }
                    }
                    else
                    {
                        // Keep previous state on temporary failure until threshold reached
                        logger.Debug("MetricsControl: Temporary failure. Keeping previous state ({0}).", _isAllowed ? "Enabled" : "Disabled");
                    }
                }

                // Calculate next wait time
                int currentInterval = checkSuccess 
                    ? _nextCheckIntervalMinutes 
                    : RetryIntervalMinutes;

                // Add jitter: 0 to 60 seconds random offset to spread load
                int jitterMs = _random.Next(0, 60000);
                
                // Total delay = interval (minutes) * 60 * 1000 ms + jitter, at most what Task.Delay takes (~24.8 days)
                int delayMs = (int)Math.Min(int.MaxValue, ((long)currentInterval * 60 * 1000) + jitterMs);
                
                logger.Debug($"MetricsControl: Next check in {delayMs/1000} seconds.");

                try
                {
                    // Cancellation ends the loop here instead of running another check.
                    await Task.Delay(delayMs, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }

        private static async Task CheckConfiguration()
        {
            var content = await _httpClient.GetStringAsync(_configUrl);
            ParseConfig(content);
        }

        /// <summary>
        /// An empty body allows reporting. Any other content replaces the allowed state, and the
        /// interval persists until a later check changes it.
        /// </summary>
        private static void ParseConfig(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                _isAllowed = true;
                return;
            }

            // Format: 
            // r:60;status:true
            
            bool? explicitStatus = null;
            bool parsedState = true;

            // Entries are separated by newlines or ';'. Any entry without exactly one ':' is
            // skipped.
            var parts = content.Split(new[] { '\n', '\r', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var kv = part.Split(':');
                if (kv.Length != 2) continue;

                var key = kv[0].Trim().ToLowerInvariant();
                var val = kv[1].Trim().ToLowerInvariant();

                if (key == "r")
                {
                    if (int.TryParse(val, out int r))
                    {
                        // An r below 1 is raised to 1. A non-numeric r leaves the interval
                        // unchanged.
                        _nextCheckIntervalMinutes = Math.Max(MinIntervalMinutes, r);
                    }
                }
                else if (key == "status")
                {
                    // Only "off", "disabled", "0" and "false" disable reporting, and any other
                    // value enables it. If the key appears more than once, the last one wins.
                    explicitStatus = true;
                    // Support "off"/"disabled" or boolean "false"
                    if (val == "off" || val == "disabled" || val == "0" || val == "false")
                    {
                        parsedState = false;
                    }
                    else
                    {
                        parsedState = true;
                    }
                }
            }

            // Default to TRUE (Enabled) if status key is missing
            bool newState = explicitStatus.HasValue ? parsedState : true;
            
            if (_isAllowed != newState)
            {
                logger.Info($"MetricsControl: Reporting state changed to: {newState}");
            }
            
            _isAllowed = newState;
            
            logger.Debug($"MetricsControl: Config applied. Allowed={_isAllowed}, Interval={_nextCheckIntervalMinutes}m");
        }
    }
}
