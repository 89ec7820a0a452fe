/*
 * Reports which firewall product Windows Security Center lists, using a WMI query for
 * FirewallProduct under root\SecurityCenter2 on a thread-pool task. Each entry becomes a
 * FirewallProductInfo whose kind comes from its display name and whose enabled and up-to-date
 * flags come from productState bits. The list is then passed to SelectBest. Any failure other than
 * caller cancellation produces an assumed, enabled Defender entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace ValdaTro.Firewall.Adapters
{
    // Standard rutinny detektor Win Firewall cez WMI root\SecurityCenter2.
    public sealed class WmiFwProductDetector : IFwProductDetector
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        public Task<FirewallProductInfo> DetectAsync(CancellationToken ct)
        {
            // The WMI query blocks, so it runs on the thread pool. Passing ct means the task does
            // not start if the token is already cancelled.
            return Task.Run(() =>
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher(
                        @"\\.\root\SecurityCenter2",
                        "SELECT * FROM FirewallProduct"))
                    using (var coll = searcher.Get())
                    {
                        var all = new List<FirewallProductInfo>();
                        foreach (ManagementObject mo in coll)
                        {
                            // Cancellation is checked before each product is converted.
                            ct.ThrowIfCancellationRequested();
                            var displayName = (mo["displayName"] as string) ?? string.Empty;
                            int productState = 0;
                            // A missing or non-numeric productState stays 0, which reads as not
                            // Enabled (bit 0x1000 clear) but UpToDate (bit 0x0010 clear).
                            try { productState = Convert.ToInt32(mo["productState"]); } catch { }

                            all.Add(new FirewallProductInfo {
                                Kind = ClassifyName(displayName),
                                DisplayName = displayName,
                                Enabled = (productState & 0x1000) != 0,
                                UpToDate = (productState & 0x0010) == 0
                            });
                        }
                        // An empty collection gives the None entry from SelectBest.
                        return SelectBest(all);
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _log.Warn(ex, "WmiFwProductDetector failed");
                    // Fallback - predpokladame Windows Defender Firewall ako
                    // enabled (vsetky Win10+ ho maju).
                    return new FirewallProductInfo { Kind = FirewallProduct.Defender, DisplayName = "Windows Defender Firewall (assumed)", Enabled = true };
                }
            }, ct);
        }

        // Vyber prvy ENABLED produkt tretej strany, inak Defender (prednostne
        // ENABLED); ak ziadny nie je, vrat prvy registrovany produkt.
        public static FirewallProductInfo SelectBest(IList<FirewallProductInfo> products)
        {
            if (products == null || products.Count == 0)
                return new FirewallProductInfo { Kind = FirewallProduct.None, DisplayName = "(no firewall product registered)" };

            // 1) Prefer ENABLED produkt tretej strany
            FirewallProductInfo active = null;
            FirewallProductInfo defender = null;
            // Example: for [Defender disabled, third-party enabled, Defender enabled] the
            // third-party entry wins. Without it, the enabled Defender wins. For a list holding
            // only a disabled third-party entry, products[0] is returned.
            foreach (var p in products)
            {
                if (p.Enabled && p.Kind != FirewallProduct.Defender && p.Kind != FirewallProduct.None)
                {
                    if (active == null) active = p;
                }
                else if (p.Kind == FirewallProduct.Defender)
                {
                    // The first Defender entry is kept unless a later one is enabled while the
                    // kept one is not.
                    if (defender == null || (!defender.Enabled && p.Enabled)) defender = p;
                }
            }
            if (active != null) return active;
            if (defender != null) return defender;

            // 2) Inak prvy registrovany produkt
            return products[0];
        }

        private static FirewallProduct ClassifyName(string displayName)
        {
            // Matching is on lowercase substrings, and the Defender check runs first. A name
            // containing "eset" gives Eset, any other non-empty name gives Other, and an empty or
            // null name gives None.
            var lower = (displayName ?? "").ToLowerInvariant();
            if (lower.Contains("defender") || lower.Contains("windows firewall")) return FirewallProduct.Defender;
            if (lower.Contains("eset")) return FirewallProduct.Eset;
            return string.IsNullOrEmpty(lower) ? FirewallProduct.None : FirewallProduct.Other;
        }
    }
}
