using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using eZdravieServer;
using ValdaTro.Firewall;
using Xunit;

namespace Tests.Tray
{
    // Diagnostika firewallu, ako ju spája program v tomto procese (TrayFixture); v triede TrayTests, aby Quit šiel posledný.
    public partial class TrayTests
    {
        [Fact]
        public void Firewall_Unpaired_HttpsPortSkipped_NotUnreachable()
        {
            // Reads the diagnostics that the tray's own monitor was built with, through the
            // private _diag field. Renaming _diag or _lanAddress breaks this test only at run
            // time.
            var diag = (FirewallDiagnostics)typeof(GalsaNia.Firewall.FirewallMonitor).GetField("_diag", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SysTrayApp.FirewallMonitor);
            // testovací menný priestor nemá LAN adresu: sondy idú na loopback
            var lan = typeof(FirewallDiagnostics).GetField("_lanAddress", BindingFlags.NonPublic | BindingFlags.Instance);
            lan.SetValue(diag, IPAddress.Loopback);
            try
            {
                // Every probe except the skipped one must succeed, and the skip must not be
                // reported as the application being unreachable.
                var r = diag.RunAsync(CancellationToken.None).Result;
                var https = r.AllProbes.Single(p => p.Port == 59153);
                Assert.Equal((ProbeKind.Skipped, "https_off"), (https.Kind, https.FailureReason));
                Assert.All(r.AllProbes.Where(p => p != https), p => Assert.Equal(ProbeKind.Success, p.Kind));
                Assert.NotEqual(Recommendation.ApplicationUnreachable, r.Recommendation);
            }
            finally { lan.SetValue(diag, null); }
        }
    }
}
