using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ValdaTro.Firewall;

namespace Tests.Firewall
{
    // One object answering for all four adapters; each test sets the state it needs.
    internal sealed class FakeNetwork : IFwPolicyAdapter, INlmAdapter, IProbeAdapter, IFwProductDetector
    {
        /// <summary>
        /// With these defaults the diagnostics recommend AllGood; each test changes only what it
        /// checks.
        /// </summary>
        public NetworkProfile Profile = NetworkProfile.Private;
        public bool Enabled = true;
        public RuleSnapshot Rule = new RuleSnapshot { Name = "Talvatix eZdravieServer (TCP-In)", Profiles = "Domain,Private" };
        public FirewallProductInfo Product = new FirewallProductInfo { Kind = FirewallProduct.Defender, DisplayName = "Windows Defender", Enabled = true };
        /// <summary>
        /// Zero means no probe fails.
        /// </summary>
        public int FailPort;
        /// <summary>
        /// Only the enabled, rule, profile and probe calls are recorded, so the expected call order
        /// leaves out rule listing and product detection.
        /// </summary>
        public readonly List<string> Calls = new List<string>();

        public bool IsFirewallEnabled(NetworkProfile profile) { Calls.Add("enabled " + profile); return Enabled; }
        public RuleSnapshot FindRuleForProgram(string programPath, string direction) { Calls.Add("rule " + programPath + " " + direction); return Rule; }
        public IReadOnlyList<RuleSnapshot> ListRulesForProgram(string programPath) => Rule == null ? new RuleSnapshot[0] : new[] { Rule };
        public NetworkProfile GetProfileForLocalIp(IPAddress ip) { Calls.Add("profile " + ip); return Profile; }
        public Task<FirewallProductInfo> DetectAsync(CancellationToken ct) => Task.FromResult(Product);

        public Task<ProbeOutcome> TcpConnectAsync(IPAddress ip, int port, TimeSpan timeout, CancellationToken ct)
        {
            Calls.Add("probe " + ip + ":" + port);
            return Task.FromResult(port == FailPort
                ? new ProbeOutcome { AttemptedIp = ip, Port = port, Kind = ProbeKind.Fail, FailureReason = "socket_connectionrefused" }
                : new ProbeOutcome { AttemptedIp = ip, Port = port, Kind = ProbeKind.Pass });
        }

        public FirewallDiagnostics Diagnostics()
            => new FirewallDiagnostics(this, this, this, this, @"C:\eZdravie\eZdravieServer.exe", lanAddress: IPAddress.Parse("192.0.2.10"));
    }
}
