using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace ValdaTro.Firewall
{
    // Jeden beh diagnostiky firewallu: vyberie LAN adresu, opyta sa adapterov,
    // otestuje porty listenerov a vyhodnoti odporucanie.
    public sealed class FirewallDiagnostics
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();

        // gRPC, HTTP REST, HTTPS REST
        public static readonly int[] DefaultPorts = { 50051, 59152, 59153 };
        public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);

        private readonly IFwPolicyAdapter _policy;
        private readonly INlmAdapter _nlm;
        private readonly IProbeAdapter _probe;
        private readonly IFwProductDetector _product;
        private readonly string _ezsExePath;
        private readonly int[] _ports;
        private readonly IPAddress _lanAddress;
        private readonly Func<int, string> _skipReason;

        /// <param name="lanAddress">LAN adresa na sondy; null = vyberie sa z aktivnych rozhrani.</param>
        /// <param name="skipReason">dovod, preco sa port nesonduje (jeho listener nebezi); null = sonduje sa.</param>
        public FirewallDiagnostics(IFwPolicyAdapter policy, INlmAdapter nlm, IProbeAdapter probe,
            IFwProductDetector product, string ezsExePath, int[] ports = null, IPAddress lanAddress = null,
            Func<int, string> skipReason = null)
        {
            _policy = policy;
            _nlm = nlm;
            _probe = probe;
            _product = product;
            _ezsExePath = ezsExePath;
            _ports = ports ?? DefaultPorts;
            _lanAddress = lanAddress;
            _skipReason = skipReason;
        }

        public async Task<DiagnosticsResult> RunAsync(CancellationToken ct)
        {
            var ip = _lanAddress ?? PickLanAddress();
            var r = new DiagnosticsResult { AtUtc = DateTime.UtcNow };

            r.ActiveProfile = _nlm.GetProfileForLocalIp(ip);
            r.ProfileFirewallEnabled = _policy.IsFirewallEnabled(r.ActiveProfile);
            r.RuleForOurExe = _policy.FindRuleForProgram(_ezsExePath, "In");
            r.Product = await _product.DetectAsync(ct).ConfigureAwait(false);

            var probes = new List<ProbeOutcome>();
            foreach (var port in _ports)
            {
                ct.ThrowIfCancellationRequested();
                string skip = ip == null ? "no_lan_ip" : _skipReason?.Invoke(port);
                probes.Add(skip != null
                    ? new ProbeOutcome { Port = port, Kind = ProbeKind.Skipped, FailureReason = skip }
                    : await _probe.TcpConnectAsync(ip, port, ProbeTimeout, ct).ConfigureAwait(false));

                var range = default(PortReservation.Range);
                if (r.ReservedHit == null && PortReservation.TryGetReservedRange(port, ref range))
                    r.ReservedHit = new ReservedPortHit { Port = port, RangeStart = range.Start, RangeEnd = range.End };
            }
            r.AllProbes = probes;
            r.Probe = probes.FirstOrDefault(p => p.Kind == ProbeKind.Failed) ?? probes.FirstOrDefault();

            r.Recommendation = Evaluate(r);
            _log.Info("Firewall diagnostics: ip={0} profile={1} enabled={2} rule={3} product={4} reserved={5} -> {6}",
                ip, r.ActiveProfile, r.ProfileFirewallEnabled, r.RuleForOurExe?.Name, r.Product?.DisplayName,
                r.ReservedHit?.Port, r.Recommendation);
            return r;
        }

        // Pravidla vyhodnotenia, od najsilnejsej priciny.
        public static Recommendation Evaluate(DiagnosticsResult r)
        {
            if (r.Probe == null || r.Probe.Kind == ProbeKind.Skipped) return Recommendation.Unknown;
            if (r.ReservedHit.HasValue) return Recommendation.PortReserved;
            if (r.AllProbes.Any(p => p.Kind == ProbeKind.Failed)) return Recommendation.ApplicationUnreachable;
            if (r.Product != null && r.Product.Enabled
                && (r.Product.Kind == FirewallProduct.Eset || r.Product.Kind == FirewallProduct.Other))
                return Recommendation.ThirdPartyFirewall;
            if (!r.ProfileFirewallEnabled) return Recommendation.Disabled;
            if (r.ActiveProfile == NetworkProfile.Unknown) return Recommendation.Inconclusive;

            bool ruleCoversPublic = r.RuleForOurExe?.Profiles != null
                && r.RuleForOurExe.Profiles.IndexOf("Public", StringComparison.OrdinalIgnoreCase) >= 0;
            if (r.ActiveProfile == NetworkProfile.Public && !ruleCoversPublic) return Recommendation.PublicProfile;
            if (r.RuleForOurExe == null) return Recommendation.MissingRule;
            if (r.ActiveProfile == NetworkProfile.Public) return Recommendation.AppIdentityAlreadyAccepted;
            return Recommendation.Ok;
        }

        // IPv4 adresa aktivneho rozhrania, cez ktore sa k nam pripajaju klienti z LAN
        // (prednostne rozhranie s branou).
        private static IPAddress PickLanAddress()
        {
            IPAddress fallback = null;
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up
                        || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                        || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    var props = nic.GetIPProperties();
                    foreach (var ua in props.UnicastAddresses)
                    {
                        var a = ua.Address;
                        if (a.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(a)) continue;
                        if (a.GetAddressBytes()[0] == 169 && a.GetAddressBytes()[1] == 254) continue; // APIPA
                        if (props.GatewayAddresses.Count > 0) return a;
                        if (fallback == null) fallback = a;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "FirewallDiagnostics: cannot enumerate interfaces");
            }
            return fallback;
        }
    }
}
