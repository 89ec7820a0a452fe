/*
 * Finds the network category (Public, Private or Domain) of the network that a local IP address
 * belongs to. First it finds the NIC whose unicast addresses include the IP and parses that NIC's
 * Id as a Guid. It then walks the Network List Manager's connections one at a time until a
 * connection's adapter id matches, and asks that connection's network for its category through a
 * late-bound call. Every failure, including exceptions, gives NetworkProfile.Unknown. Each COM
 * object obtained is released in a finally block.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using NLog;
using ValdaTro.Firewall.Adapters.Nlm;

namespace ValdaTro.Firewall.Adapters
{
    // Mapuje local IP -> NetworkProfile cez INetworkListManager.
    public sealed class NlmAdapter : INlmAdapter
    {
        private static readonly Logger _log = LogManager.GetCurrentClassLogger();
        public NetworkProfile GetProfileForLocalIp(IPAddress? ip)
        {
            // A null IP returns before any COM object is created.
            if (ip == null) return NetworkProfile.Unknown;

            object? nlmObj = null;
            IEnumNetworkConnections? enumConns = null;
            try
            {
                // 1) Najprv najdi NIC, ktory vlastni tato lokalna IP
                var nic = FindInterfaceFor(ip);
                if (nic == null)
                {
                    _log.Debug("NlmAdapter: no NIC owns {0}", ip);
                    return NetworkProfile.Unknown;
                }
                // new Guid throws if the Id is not in a GUID format, and the outer catch then
                // returns Unknown.
                var nicId = new Guid(nic.Id);

                // 2) Vyber pripojenia, ktore pouzivaju tento NIC
                var nlmType = typeof(NetworkListManagerClass);
                nlmObj = Activator.CreateInstance(nlmType);
                var nlm = (ValdaTro.Firewall.Adapters.Nlm.INetworkListManager)nlmObj;
                // A negative HRESULT means failure.
                int hr = nlm.GetNetworkConnections(out enumConns);
                if (hr < 0 || enumConns == null)
                {
                    _log.Debug("NlmAdapter: GetNetworkConnections hr=0x{0:X8}", hr);
                    return NetworkProfile.Unknown;
                }

                var buf = new INetworkConnection[1];
                int fetched;
                // The enumerator is read one connection at a time. The loop stops on a failing
                // HRESULT, or when nothing was fetched because the end of the list was reached.
                while (enumConns.Next(1, buf, out fetched) >= 0 && fetched >= 1)
                {
                    var c = buf[0];
                    // Clearing the slot means the array holds no reference to a connection that is
                    // about to be released.
                    buf[0] = null;
                    if (c == null) continue;
                    try
                    {
                        // A continue inside this try still runs the finally below, so skipped
                        // connections are released as well.
                        if (c.GetAdapterId(out var cid) < 0) continue;
                        if (cid != nicId) continue;

                        // 3) GetNetwork -> INetwork -> GetCategory
                        // Kategoriu citame cez reflection nad object.GetType().
                        if (c.GetNetwork(out var netObj) < 0 || netObj == null)
                            return NetworkProfile.Unknown;
                        try
                        {
                            // GetCategory is called by name on the runtime type. A null result
                            // becomes -1, which maps to Unknown.
                            var catObj = netObj.GetType().InvokeMember(
                                "GetCategory", BindingFlags.InvokeMethod, null, netObj, null);
                            int cat = catObj == null ? -1 : Convert.ToInt32(catObj);
                            // The first connection on the adapter decides the result. The return
                            // passes through the finally blocks, which release netObj, c,
                            // enumConns and nlmObj.
                            return MapCategory(cat);
                        }
                        finally
                        {
                            // FinalReleaseComObject drops every runtime-callable-wrapper reference
                            // at once instead of waiting for garbage collection.
                            Marshal.FinalReleaseComObject(netObj);
                        }
                    }
                    finally
                    {
                        Marshal.FinalReleaseComObject(c);
                    }
                }
                // No connection uses this adapter.
                return NetworkProfile.Unknown;
            }
            catch (Exception ex)
            {
                _log.Warn(ex, "NlmAdapter failed for {0}", ip);
                return NetworkProfile.Unknown;
            }
            finally
            {
                if (enumConns != null)
                {
                    // Release errors are ignored so they cannot replace the result that was
                    // already chosen.
                    try { Marshal.FinalReleaseComObject(enumConns); }
                    catch { }
                }
                if (nlmObj != null)
                {
                    try { Marshal.FinalReleaseComObject(nlmObj); }
                    catch { }
                }
            }
        }

        // Helper: najdi NIC, kde je dana IP jednym z unicast adries.
        private static NetworkInterface? FindInterfaceFor(IPAddress ip)
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                {
                    // The first NIC in enumeration order wins. An IPv4 address does not equal its
                    // IPv4-mapped IPv6 form.
                    if (ua.Address.Equals(ip)) return nic;
                }
            }
            return null;
        }

        // NLM_NETWORK_CATEGORY enum -> NetworkProfile
        private static NetworkProfile MapCategory(int cat)
        {
            // Any other value, including the -1 from a null category, gives Unknown.
            switch (cat)
            {
                case 0: return NetworkProfile.Public; // NLM_NETWORK_CATEGORY_PUBLIC
                case 1: return NetworkProfile.Private; // _PRIVATE
                case 2: return NetworkProfile.Domain; // _DOMAIN
                default: return NetworkProfile.Unknown;
            }
        }
    }
}
