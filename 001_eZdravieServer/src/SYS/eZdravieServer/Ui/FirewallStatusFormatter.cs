namespace eZdravieServer.Ui
{
    /// <summary>
    /// Single source of truth for rendering a <see cref="ValdaTro.Firewall.DiagnosticsResult"/>
    /// into a severity + short user-facing text. Both the tray menu and the
    /// Info form go through here so the wording and icons stay consistent.
    /// </summary>
    public static class FirewallStatusFormatter
    {
        public sealed class Display
        {
            public HealthCheck.HealthCheckSeverity Severity { get; set; }
            public string Text { get; set; }
        }

        public static Display Format(ValdaTro.Firewall.DiagnosticsResult r)
        {
            if (r == null)
                return new Display { Severity = HealthCheck.HealthCheckSeverity.Info, Text = Resources.Strings.Firewall_Status_Checking };

            if (r.RulesOk)
                return new Display { Severity = HealthCheck.HealthCheckSeverity.Ok, Text = Resources.Strings.Firewall_Status_Ok };

            string reason = r.Reason ?? string.Empty;
            bool serviceDown = reason == ValdaTro.Firewall.FirewallFriendlyReason.ServiceNotRunning;
            bool notInstalled = reason == ValdaTro.Firewall.FirewallFriendlyReason.RuleGroupNotInstalled;
            bool ruleMissing = reason.StartsWith(ValdaTro.Firewall.FirewallFriendlyReason.RuleMissingPrefix);

            if (serviceDown)
                return new Display { Severity = HealthCheck.HealthCheckSeverity.Warn,  Text = Resources.Strings.Firewall_Status_ServiceOff };
            if (notInstalled)
                return new Display { Severity = HealthCheck.HealthCheckSeverity.Warn,  Text = Resources.Strings.Firewall_Status_NotInstalled };
            if (ruleMissing)
                return new Display { Severity = HealthCheck.HealthCheckSeverity.Warn,  Text = Resources.Strings.Firewall_Status_RuleMissing };

            // Read / parse / other hard errors → Error severity
            return new Display { Severity = HealthCheck.HealthCheckSeverity.Error, Text = Resources.Strings.Firewall_Status_ReadError };
        }
    }
}
