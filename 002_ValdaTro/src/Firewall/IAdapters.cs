using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ValdaTro.Firewall
{
    // Windows Firewall politika (INetFwPolicy2).
    public interface IFwPolicyAdapter
    {
        bool IsFirewallEnabled(NetworkProfile profile);
        RuleSnapshot FindRuleForProgram(string programPath, string direction);
        IReadOnlyList<RuleSnapshot> ListRulesForProgram(string programPath);
    }

    // Profil siete pre lokalnu IP (Network List Manager).
    public interface INlmAdapter
    {
        NetworkProfile GetProfileForLocalIp(IPAddress ip);
    }

    // TCP sonda na lokalnu IP a port.
    public interface IProbeAdapter
    {
        Task<ProbeOutcome> TcpConnectAsync(IPAddress ip, int port, TimeSpan timeout, CancellationToken ct);
    }

    // Aktivny firewall produkt (Security Center).
    public interface IFwProductDetector
    {
        Task<FirewallProductInfo> DetectAsync(CancellationToken ct);
    }
}
