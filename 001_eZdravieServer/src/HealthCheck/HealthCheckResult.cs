using System.Collections.Generic;

namespace eZdravieServer.HealthCheck
{
    // Single status node per probe. Kept with no behaviour beyond construction so probes can
    // build them from anywhere.
    public sealed class HealthCheckResult
    {
        public string Label { get; }
        public HealthCheckSeverity Severity { get; }
        public string Detail { get; }
        public string ActionUrl { get; }
        public string ActionLabel { get; }

        public HealthCheckResult(string label, HealthCheckSeverity severity, string detail)
            : this(label, severity, detail, null, null) { }

        public HealthCheckResult(string label, HealthCheckSeverity severity, string detail,
            string actionUrl, string actionLabel)
        {
            // Label and Detail are normalised to empty so renderers can concatenate them without
            // null checks. ActionUrl and ActionLabel stay null, meaning no action is attached.
            Label = label ?? string.Empty;
            Severity = severity;
            Detail = detail ?? string.Empty;
            ActionUrl = actionUrl;
            ActionLabel = actionLabel;
        }

        // Strongest severity across a batch. Empty batch → Ok.
        public static HealthCheckSeverity Worst(IEnumerable<HealthCheckResult> results)
        {
            // A null batch is treated the same as an empty one and yields Ok.
            if (results == null) return HealthCheckSeverity.Ok;
            var worst = HealthCheckSeverity.Ok;
            foreach (var r in results)
            {
                // This relies on the numeric order of HealthCheckSeverity: the highest underlying
                // value wins.
                if (r.Severity > worst) worst = r.Severity;
            }
            return worst;
        }
    }
}
