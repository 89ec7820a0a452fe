// Working replacement for the App.Metrics Graphite reporter (packages App.Metrics.Reporting.Graphite and
// App.Metrics.Formatters.Graphite): ToGraphite(url, interval) sends the metrics in Graphite's plaintext protocol
// ("path value timestamp" lines) over TCP for net.tcp://host:port or UDP for net.udp://host:port.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Metrics.Builder;
using App.Metrics.Filters;
using App.Metrics.Formatters;
using App.Metrics.Reporting;

namespace App.Metrics.Formatters.Graphite
{
    public static class MetricsGraphiteReporterBuilder
    {
        public static IMetricsBuilder ToGraphite(this IMetricsReportingBuilder reportingBuilder, string url, TimeSpan flushInterval)
        {
            return reportingBuilder.Using(new GraphiteReporter(new Uri(url), flushInterval));
        }
    }

    public sealed class GraphiteReporter : IReportMetrics
    {
        private readonly Uri _server;

        public GraphiteReporter(Uri server, TimeSpan flushInterval)
        {
            _server = server;
            FlushInterval = flushInterval;
        }

        public IFilterMetrics Filter { get; set; }
        public TimeSpan FlushInterval { get; set; }
        public IMetricsOutputFormatter Formatter { get; set; }

        public async Task<bool> FlushAsync(MetricsDataValueSource metricsData, CancellationToken cancellationToken = default)
        {
            var payload = Encoding.ASCII.GetBytes(string.Concat(Lines(metricsData)));
            if (payload.Length == 0) return true;
            if (_server.Scheme == "net.udp")
            {
                using (var udp = new UdpClient())
                    await udp.SendAsync(payload, payload.Length, _server.Host, _server.Port).ConfigureAwait(false);
            }
            else
            {
                using (var tcp = new TcpClient())
                {
                    await tcp.ConnectAsync(_server.Host, _server.Port).ConfigureAwait(false);
                    await tcp.GetStream().WriteAsync(payload, 0, payload.Length, cancellationToken).ConfigureAwait(false);
                }
            }
            return true;
        }

        private static IEnumerable<string> Lines(MetricsDataValueSource data)
        {
            var ts = data.Timestamp.ToUniversalTime();
            var unix = new DateTimeOffset(ts).ToUnixTimeSeconds();
            foreach (var context in data.Contexts)
            {
                foreach (var c in context.Counters) yield return Line(context.Context, c.MultidimensionalName, c.Tags, "count", c.Value.Count, unix);
                foreach (var g in context.Gauges) yield return Line(context.Context, g.MultidimensionalName, g.Tags, "value", g.Value, unix);
                foreach (var m in context.Meters) yield return Line(context.Context, m.MultidimensionalName, m.Tags, "count", m.Value.Count, unix);
                foreach (var h in context.Histograms)
                {
                    yield return Line(context.Context, h.MultidimensionalName, h.Tags, "count", h.Value.Count, unix);
                    yield return Line(context.Context, h.MultidimensionalName, h.Tags, "mean", h.Value.Mean, unix);
                }
                foreach (var t in context.Timers)
                {
                    yield return Line(context.Context, t.MultidimensionalName, t.Tags, "count", t.Value.Histogram.Count, unix);
                    yield return Line(context.Context, t.MultidimensionalName, t.Tags, "mean", t.Value.Histogram.Mean, unix);
                }
            }
        }

        private static string Line(string context, string name, MetricTags tags, string field, double value, long unix)
        {
            var path = new StringBuilder(Clean(context)).Append('.').Append(Clean(name)).Append('.').Append(field);
            for (int i = 0; i < tags.Count; i++) path.Append(';').Append(Clean(tags.Keys[i])).Append('=').Append(Clean(tags.Values[i]));
            return path + " " + value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + unix + "\n";
        }

        private static string Clean(string s) => new string((s ?? "").Select(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' || ch == '.' ? ch : '_').ToArray());
    }
}
