using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ValdaTro.Firewall;
using ValdaTro.Firewall.Adapters;
using Xunit;

namespace Tests.Firewall
{
    public class FirewallDiagnosticsTests
    {
        [Fact]
        public void RunAsync_AsksTheAdaptersAndProbesTheThreeListenerPorts()
        {
            // Only the last of the three probed ports fails.
            var net = new FakeNetwork { FailPort = 59153 };
            var r = net.Diagnostics().RunAsync(CancellationToken.None).Result;

            // Expected order: profile for the LAN address, firewall state for that profile, the
            // inbound rule, then the probes in port order.
            Assert.Equal(new[] {
                "profile 192.0.2.10", "enabled Private", @"rule C:\eZdravie\eZdravieServer.exe In",
                "probe 192.0.2.10:50051", "probe 192.0.2.10:59152", "probe 192.0.2.10:59153" }, net.Calls);
            Assert.Equal(3, r.AllProbes.Count);
            Assert.Equal(59153, r.Probe.Port);   // the failed one is the primary probe
            Assert.Equal(Recommendation.ApplicationUnreachable, r.Recommendation);
            Assert.True(DateTime.UtcNow - r.AtUtc < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void Evaluate_EachRuleOnce()
        {
            // Each run changes one default, so each assertion hits one rule.
            Recommendation Run(Action<FakeNetwork> setup)
            {
                var net = new FakeNetwork();
                setup(net);
                return net.Diagnostics().RunAsync(CancellationToken.None).Result.Recommendation;
            }
            var eset = new FirewallProductInfo { Kind = FirewallProduct.Eset, DisplayName = "ESET Firewall", Enabled = true };

            Assert.Equal(Recommendation.AllGood, Run(n => { }));
            Assert.Equal(Recommendation.ApplicationUnreachable, Run(n => n.FailPort = 50051));
            Assert.Equal(Recommendation.ThirdPartyFirewall, Run(n => n.Product = eset));
            Assert.Equal(Recommendation.FirewallOff, Run(n => n.Enabled = false));
            Assert.Equal(Recommendation.Inconclusive, Run(n => n.Profile = NetworkProfile.Unknown));
            Assert.Equal(Recommendation.PublicNetworkMisclassified, Run(n => n.Profile = NetworkProfile.Public));
            Assert.Equal(Recommendation.NeedsOurRule, Run(n => n.Rule = null));
            // A Public profile alone gives PublicNetworkMisclassified; a rule for the exe that
            // already covers Public gives AppIdentityAlreadyAccepted instead.
            Assert.Equal(Recommendation.AppIdentityAlreadyAccepted, Run(n =>
            {
                n.Profile = NetworkProfile.Public;
                n.Rule = new RuleSnapshot { Name = "eZdravieServer.exe", Profiles = "Private,Public" };
            }));

            // A reserved port outranks the failed probe; a skipped probe (no LAN address) leaves it Unknown.
            var r = new FakeNetwork().Diagnostics().RunAsync(CancellationToken.None).Result;
            // The result is edited after the run and evaluated again; port 59152 lies within
            // 59100–59199.
            r.ReservedHit = new ReservedPortHit { Port = 59152, RangeStart = 59100, RangeEnd = 59199 };
            r.Probe.Kind = ProbeKind.Failed;
            Assert.Equal(Recommendation.PortReserved, FirewallDiagnostics.Evaluate(r));
            r.Probe.Kind = ProbeKind.Skipped;
            Assert.Equal(Recommendation.Unknown, FirewallDiagnostics.Evaluate(r));
        }

        [Fact]
        public void RunAsync_WithTheWindowsAdaptersFallsBackAndStillProbes()
        {
            // A real listener on a port the OS chooses, bound to all interfaces, lets the LAN
            // probe succeed when the machine has a LAN address.
            var listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var diag = new FirewallDiagnostics(new FwPolicyAdapter(), new NlmAdapter(), new TcpProbeAdapter(),
                    new WmiFwProductDetector(), Path.GetFullPath("eZdravieServer.exe"), new[] { port });
                var r = diag.RunAsync(CancellationToken.None).Result;

                Assert.Equal(NetworkProfile.Unknown, r.ActiveProfile);  // no NLM
                Assert.True(r.ProfileFirewallEnabled);                   // no COM: assumed on
                Assert.Null(r.RuleForOurExe);
                Assert.Equal(FirewallProduct.Defender, r.Product.Kind);  // no WMI: assumed Defender
                Assert.Null(r.ReservedHit);
                if (r.Probe.Kind == ProbeKind.Skipped)                   // a machine without a LAN interface
                    Assert.Equal(Recommendation.Unknown, r.Recommendation);
                else
                {
                    Assert.Equal(ProbeKind.Success, r.Probe.Kind);
                    // Even with a successful probe, the fallback values give only Inconclusive.
                    Assert.Equal(Recommendation.Inconclusive, r.Recommendation);
                }
            }
            finally { listener.Stop(); }
        }
    }
}
