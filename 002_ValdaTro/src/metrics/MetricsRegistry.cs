using App.Metrics.Counter;
using App.Metrics.Gauge;
using App.Metrics.Histogram;
using App.Metrics.Timer;

namespace ValdaTro
{
    /// <summary>
    /// Definície metrík, ktoré program zapisuje cez <see cref="Metrics.M"/>.
    /// </summary>
    public static class MetricsRegistry
    {
        public static class App
        {
            public static readonly GaugeOptions Heartbeat = new GaugeOptions
            {
                Context = "App",
                Name = "heartbeat",
                MeasurementUnit = global::App.Metrics.Unit.None
            };

            public static readonly TimerOptions QueryCsLekar = new TimerOptions
            {
                Context = "App",
                Name = "query_cs_lekar",
                MeasurementUnit = global::App.Metrics.Unit.Calls,
                DurationUnit = global::App.Metrics.TimeUnit.Milliseconds
            };
        }

        public static class Ecc
        {
            public static readonly TimerOptions Performance = new TimerOptions
            {
                Context = "Ecc",
                Name = "performance",
                MeasurementUnit = global::App.Metrics.Unit.Calls,
                DurationUnit = global::App.Metrics.TimeUnit.Milliseconds
            };
        }

        public static class Firewall
        {
            public static readonly CounterOptions Runs = new CounterOptions { Context = "Firewall", Name = "runs" };
            public static readonly HistogramOptions DurationMs = new HistogramOptions { Context = "Firewall", Name = "duration_ms" };
            public static readonly CounterOptions ApplyAttempts = new CounterOptions { Context = "Firewall", Name = "apply_attempts" };
            public static readonly CounterOptions Transitions = new CounterOptions { Context = "Firewall", Name = "transitions" };
        }
    }
}
