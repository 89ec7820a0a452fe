using System;
using System.Collections.Generic;
using System.Net;

namespace ValdaTro.Firewall
{
    // Odporucanie diagnostiky. Dialog a formatter/monitor pouzivaju dve sady mien
    // pre tie iste stavy - aliasy maju rovnaku hodnotu.
    public enum Recommendation
    {
        Unknown = 0,                // bez LAN adresy - diagnostika sa nespustila
        Ok = 1,
        AllGood = Ok,
        MissingRule = 2,            // chyba povolujuce pravidlo pre nas exe
        NeedsOurRule = MissingRule,
        PublicProfile = 3,          // aktivna siet je Verejna, pravidla Talvatix na nu neplatia
        PublicNetworkMisclassified = PublicProfile,
        ThirdPartyFirewall = 4,     // aktivny je firewall ineho vyrobcu (ESET...)
        Disabled = 5,               // firewall pre aktivny profil je vypnuty
        FirewallOff = Disabled,
        PortReserved = 6,           // port listenera je v rezervovanom rozsahu OS
        ApplicationUnreachable = 7, // sonda na vlastnu LAN adresu neprejde - listener neodpoveda
        Inconclusive = 8,           // profil siete sa neda zistit
        AppIdentityAlreadyAccepted = 9, // Verejna siet, ale pravidlo pre nas exe povoluje aj Verejny profil
    }

    public enum ProbeKind
    {
        NotRun = 0,
        Success = 1,
        Pass = Success,
        Failed = 2,
        Fail = Failed,
        Skipped = 3,
    }

    public sealed class ProbeOutcome
    {
        public IPAddress AttemptedIp { get; set; }
        public int Port { get; set; }
        public ProbeKind Kind { get; set; }
        // "timeout", "socket_<SocketError>", "exception", "no_lan_ip", "https_off"
        public string FailureReason { get; set; }
        public TimeSpan Duration { get; set; }
    }

    public enum FirewallProduct { None, Defender, Eset, Other }

    public sealed class FirewallProductInfo
    {
        public FirewallProduct Kind { get; set; }
        public string DisplayName { get; set; }
        public bool Enabled { get; set; }
        public bool UpToDate { get; set; }
    }

    public enum NetworkProfile { Unknown, Domain, Private, Public }

    public sealed class RuleSnapshot
    {
        public string Name { get; set; }
        public string Program { get; set; }
        public string Protocol { get; set; }
        public string Profiles { get; set; }
        public string Direction { get; set; }
        public string Action { get; set; }
    }

    // Port listenera, ktory padol do rezervovaneho rozsahu OS.
    public struct ReservedPortHit
    {
        public int Port;
        public int RangeStart;
        public int RangeEnd;
    }

    public sealed class DiagnosticsResult
    {
        public Recommendation Recommendation { get; set; }
        public NetworkProfile ActiveProfile { get; set; }
        public bool ProfileFirewallEnabled { get; set; }
        public RuleSnapshot RuleForOurExe { get; set; }
        public FirewallProductInfo Product { get; set; }
        // Sonda pre kazdy port listenera; Probe je prva neuspesna, inak prva.
        public IReadOnlyList<ProbeOutcome> AllProbes { get; set; }
        public ProbeOutcome Probe { get; set; }
        public ReservedPortHit? ReservedHit { get; set; }
        public DateTime AtUtc { get; set; }
    }
}
