/*
 * Reads Windows Firewall state through the HNetCfg.FwPolicy2 COM object, creating a fresh policy
 * object on each call. Both rule queries go through EnumerateRules, which turns each COM rule into
 * a RuleSnapshot of plain strings: "In"/"Out", "Allow"/"Block", a protocol name and a
 * comma-separated profile list. Callers therefore compare text instead of COM enums. If
 * IsFirewallEnabled throws, the answer is true. The rule queries yield only rules whose properties
 * could be read.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NLog;
using NetFwTypeLib;

namespace ValdaTro.Firewall.Adapters
{
    // COM wrapper nad INetFwPolicy2, INetFwRule, INetFwRules. Vsetky metody
    // nehadze vynimku - vrati bezpecny default (FindRuleForProgram vrati null).
    public sealed class FwPolicyAdapter : IFwPolicyAdapter
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        private static INetFwPolicy2 GetPolicy()
        {
            var t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (t == null) throw new InvalidOperationException("ProgID HNetCfg.FwPolicy2 not registered");
            return (INetFwPolicy2)Activator.CreateInstance(t);
        }

        public bool IsFirewallEnabled(NetworkProfile profile)
        {
            try
            {
                var p = GetPolicy();
                var type = MapProfile(profile);
                // NetworkProfile values without a mapping get the enum default and return false
                // without asking the policy.
                if (type == default(NET_FW_PROFILE_TYPE2_)) return false;
                return p.get_FirewallEnabled(type);
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "FwPolicyAdapter.IsFirewallEnabled failed for {0}", profile);
                return true; // skonvertuj na bezpecny "ano" - neskipuj nacitanie
            }
        }

        /// <summary>
        /// The first match in policy enumeration order wins. A match needs the same program path
        /// and direction ("In" or "Out"), both compared case-insensitively, and the "Allow" action,
        /// so Block rules are never returned. With no match the result is null.
        /// </summary>
        public RuleSnapshot? FindRuleForProgram(string programPath, string direction)
        {
            foreach (var r in EnumerateRules())
            {
                if (string.Equals(r.Program, programPath, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(r.Direction, direction, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(r.Action, "Allow", StringComparison.OrdinalIgnoreCase))
                {
                    return r;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike FindRuleForProgram, this keeps every action and both directions. The list is
        /// empty when nothing matches or the policy cannot be created.
        /// </summary>
        public IReadOnlyList<RuleSnapshot> ListRulesForProgram(string programPath)
        {
            var result = new List<RuleSnapshot>();
            foreach (var r in EnumerateRules())
            {
                if (string.Equals(r.Program, programPath, StringComparison.OrdinalIgnoreCase))
                    result.Add(r);
            }
            return result;
        }

        private IEnumerable<RuleSnapshot> EnumerateRules()
        {
            INetFwPolicy2 p;
            // Because this is an iterator, GetPolicy runs on the first MoveNext, not when the
            // method is called. If it fails, the sequence is empty.
            try { p = GetPolicy(); }
            catch (Exception ex) { _log.Warn(ex, "GetPolicy failed"); yield break; }

            var rules = p.Rules;
            foreach (INetFwRule rule in rules)
            {
                // A yield return is not allowed inside a try that has a catch, so the snapshot is
                // built in the try and yielded afterwards.
                RuleSnapshot? snap = null;
                try
                {
                    snap = new RuleSnapshot
                    {
                        Name = rule.Name ?? "",
                        Program = rule.ApplicationName ?? "",
                        Protocol = ProtocolName(rule.Protocol),
                        Profiles = ProfileMaskName(rule.Profiles),
                        Direction = rule.Direction == NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN ? "In" : "Out",
                        Action = rule.Action == NET_FW_ACTION_.NET_FW_ACTION_ALLOW ? "Allow" : "Block"
                    };
                }
                catch (Exception ex) { _log.Debug(ex, "Skipping unreadable rule"); snap = null; }
                if (snap != null) yield return snap;
            }
        }

        private static NET_FW_PROFILE_TYPE2_ MapProfile(NetworkProfile p)
        {
            switch (p)
            {
                case NetworkProfile.Domain: return NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_DOMAIN;
                case NetworkProfile.Private: return NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PRIVATE;
                case NetworkProfile.Public: return NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_PUBLIC;
                default: return default(NET_FW_PROFILE_TYPE2_);
            }
        }

        private static string ProtocolName(int protocol)
        {
            switch (protocol)
            {
                case 6: return "TCP";
                case 17: return "UDP";
                case 256: return "Any";
                default: return protocol.ToString();
            }
        }

        private static string ProfileMaskName(int mask)
        {
            var parts = new List<string>();
            // Example: mask 0x3 gives "Domain,Private". A mask of 0, or one with only other bits
            // set, gives "".
            if ((mask & 0x1) != 0) parts.Add("Domain");
            if ((mask & 0x2) != 0) parts.Add("Private");
            if ((mask & 0x4) != 0) parts.Add("Public");
            return string.Join(",", parts);
        }
    }
}
