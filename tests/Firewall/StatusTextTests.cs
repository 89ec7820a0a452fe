using eZdravieServer.HealthCheck;
using eZdravieServer.Resources;
using eZdravieServer.Ui;
using ValdaTro.Firewall;
using Xunit;

namespace Tests.Firewall
{
    public class StatusTextTests
    {
        [Fact]
        public void WarnTextHighlighter_MarksCardMessagesAndErrorWords_AndEncodes()
        {
            // Non-ASCII letters come out as numeric entities and "<b>" is encoded, not passed
            // through. The pattern accepts "á" either literally or as &#225;.
            var html = WarnTextHighlighter.ToHtml("Čítačka: HPRO nenájdená; Timeout <b>");
            Assert.StartsWith("&#", html);
            Assert.Matches("<span class='warn'>HPRO nen(á|&#225;)jden(á|&#225;)</span>; <span class='warn'>Timeout</span> &lt;b&gt;$", html);
        }

        [Fact]
        public void FirewallStatusFormatter_SeverityAndTextPerRecommendation()
        {
            // A null result means no diagnostics have run yet, so it shows as Info with the
            // pending text, not as an error.
            Assert.Equal((HealthCheckSeverity.Info, Strings.Firewall_Pending), Show(null));
            Assert.Equal((HealthCheckSeverity.Ok, Strings.Firewall_Ok), Show(new DiagnosticsResult { Recommendation = Recommendation.AllGood }));
            Assert.Equal((HealthCheckSeverity.Error, Strings.Firewall_MissingRule), Show(new DiagnosticsResult { Recommendation = Recommendation.NeedsOurRule }));
            Assert.Equal((HealthCheckSeverity.Warn, string.Format(Strings.Firewall_ThirdParty_Format, "ESET")), Show(new DiagnosticsResult
            {
                Recommendation = Recommendation.ThirdPartyFirewall,
                Product = new FirewallProductInfo { Kind = FirewallProduct.Eset, DisplayName = "ESET" },
            }));
            // The reserved-port text takes the hit port first, then the range start and end:
            // 59152, 59100, 59199.
            Assert.Equal((HealthCheckSeverity.Error, string.Format(Strings.Firewall_PortsReserved_Format, 59152, 59100, 59199)), Show(new DiagnosticsResult
            {
                Recommendation = Recommendation.PortReserved,
                ReservedHit = new ReservedPortHit { Port = 59152, RangeStart = 59100, RangeEnd = 59199 },
            }));
        }

        private static (HealthCheckSeverity, string) Show(DiagnosticsResult r)
        {
            var d = FirewallStatusFormatter.Format(r);
            return (d.Severity, d.Text);
        }
    }
}
