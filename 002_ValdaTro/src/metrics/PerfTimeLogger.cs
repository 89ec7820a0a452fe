using System;
using System.Diagnostics;
using App.Metrics;
using App.Metrics.Timer;
using NLog;

namespace ValdaTro
{
    /// <summary>
    /// Odmeria trvanie bloku <c>using</c>, zapíše ho do logu a do metriky (ak sú metriky zapnuté).
    /// </summary>
    public sealed class PerfTimeLogger : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly string _operationName;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private readonly TimerContext? _timer;

        public PerfTimeLogger(string operationName, TimerOptions timerOptions)
        {
            _operationName = operationName;
            _timer = Metrics.M?.Measure.Timer.Time(timerOptions, new MetricTags("operation", operationName));
        }

        public void Dispose()
        {
            _stopwatch.Stop();
            _timer?.Dispose();
            _logger.Debug("{0} trvalo {1} ms", _operationName, _stopwatch.ElapsedMilliseconds);
        }
    }
}
