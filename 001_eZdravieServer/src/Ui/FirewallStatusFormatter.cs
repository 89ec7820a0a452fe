using System;
using eZdravieServer.HealthCheck;
using ValdaTro.Firewall;

namespace eZdravieServer.Ui
{
    // Single source of wording for the firewall probe result, so every surface shows the same text.
    public static class FirewallStatusFormatter
    {
        // Maps the firewall probe result to (severity, text, recommendation code).
        // The recommendation code lets the caller decide which action (if any) to attach.
        public readonly struct Display
        {
            public Display(HealthCheckSeverity severity, string text, Recommendation? rec)
            {
                Severity = severity;
                Text = text;
                Recommendation = rec;
            }

            public HealthCheckSeverity Severity { get; }
            public string Text { get; }
            public Recommendation? Recommendation { get; }
        }

        /// <summary>Format a probe result. `null` is rendered as Pending so the caller can use this
        /// before the first refresh.</summary>
        public static Display Format(DiagnosticsResult r)
        {
            // Before the first probe there is no recommendation code, so callers attach no action.
            if (r == null)
                return new Display(HealthCheckSeverity.Info, Resources.Strings.Firewall_Pending, null);

            // The product label is resolved up front but only used in the ThirdPartyFirewall
            // branch.
            var productLabel = ResolveProductLabel(r.Product);
            switch (r.Recommendation)
            {
                case Recommendation.Ok:
                    return new Display(HealthCheckSeverity.Ok, Resources.Strings.Firewall_Ok, r.Recommendation);
                case Recommendation.MissingRule:
                    return new Display(HealthCheckSeverity.Error, Resources.Strings.Firewall_MissingRule, r.Recommendation);
                case Recommendation.PublicProfile:
                    return new Display(HealthCheckSeverity.Error, Resources.Strings.Firewall_PublicProfile, r.Recommendation);
                case Recommendation.ThirdPartyFirewall:
                    // The generic wording is used when the product is null or has an empty display
                    // name.
                    var third = productLabel ?? Resources.Strings.Firewall_ThirdParty_Other;
                    return new Display(HealthCheckSeverity.Warn, string.Format(Resources.Strings.Firewall_ThirdParty_Format, third), r.Recommendation);
                case Recommendation.Disabled:
                    return new Display(HealthCheckSeverity.Warn, Resources.Strings.Firewall_Disabled, r.Recommendation);
                case Recommendation.PortReserved:
                    // The listener port falls inside a range reserved by the OS.
                    string portText = r.ReservedHit.HasValue
                        ? string.Format(Resources.Strings.Firewall_PortsReserved_Format,
                            r.ReservedHit.Value.Port, r.ReservedHit.Value.RangeStart, r.ReservedHit.Value.RangeEnd)
                        : Resources.Strings.Firewall_Unknown;
                    // Without a ReservedHit the text falls back to Unknown, but the severity stays
                    // Error.
                    return new Display(HealthCheckSeverity.Error, portText, r.Recommendation);
                case Recommendation.Inconclusive:
                    return new Display(HealthCheckSeverity.Info, Resources.Strings.Firewall_Inconclusive, r.Recommendation);
                // Unlisted recommendation values render as Info with Unknown text. The raw code is
                // still passed through, so the caller can still choose an action.
                default:
                    return new Display(HealthCheckSeverity.Info, Resources.Strings.Firewall_Unknown, r.Recommendation);
            }
        }

        // The "no firewall product registered" placeholder is replaced by the localised label.
        private static string ResolveProductLabel(FirewallProductInfo p)
        {
            // Returning null makes the caller use its own fallback wording.
            if (p == null) return null;
            var name = p.DisplayName;
            if (string.IsNullOrEmpty(name)) return null;
            // This is a case-insensitive substring match, so the placeholder is caught even inside
            // a longer string. Any other name is shown verbatim.
            if (name.IndexOf("no firewall product registered", StringComparison.OrdinalIgnoreCase) >= 0)
                return Resources.Strings.Firewall_NoProduct;
            return name;
        }
    }
}
