using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using NLog;
using Makaretu.Dns;

namespace eZdravieServer
{
    /// <summary>
    /// Service for Bonjour/mDNS service discovery.
    /// Advertises the local gRPC server and discovers remote servers.
    /// </summary>
    public class BonjourService : IDisposable
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly object _lock = new object();

        private const string EzsServiceType = "_talvatix-ezs._tcp"; // eZdravie Server gRPC service type

        private MulticastService _mdns;
        private ServiceDiscovery _serviceDiscovery;
        private ServiceProfile _ezsProfile;         // eZdravie Server service profile
        private readonly List<DiscoveredServer> _discoveredMdServers = new List<DiscoveredServer>();
        /// <summary>
        /// Keyed by the instance's first label and compared case-insensitively, so a second
        /// discovery of the same instance replaces its partial entry instead of adding another.
        /// </summary>
        private readonly Dictionary<string, PendingInstance> _pending = new Dictionary<string, PendingInstance>(StringComparer.OrdinalIgnoreCase);
        private bool _started;
        private int _grpcPort;
        private int _restPort;
        private int _restPortHttps;
        private string _instanceName;

        /// <summary>
        /// An instance whose SRV, A or TXT records have not all arrived yet.
        /// </summary>
        private class PendingInstance
        {
            public DomainName InstanceName;
            public string Name;
            public string Protocol;
            public int Port;
            public List<IPAddress> Addresses;
            public DomainName Target;
            public Dictionary<string, string> Txt;  // null until a TXT record is seen
        }

        /// <summary>
        /// Discovered MD instances — populated from `_http/_https._tcp` probes and
        /// classified by TXT markers (`instance`/`version`/`baseUrl`/`bootstrapPort`).
        /// </summary>
        public IReadOnlyList<DiscoveredServer> DiscoveredMdServers
        {
            // Returns a copy taken under the lock, so callers can enumerate it while discovery
            // callbacks add or remove servers.
            get { lock (_lock) { return _discoveredMdServers.ToList().AsReadOnly(); } }
        }

        /// <summary>
        /// Event fired when the list of discovered servers changes
        /// </summary>
        public event EventHandler ServersChanged;

        // TalvatixMD service types. We probe both HTTP and HTTPS so a single Start()
        // covers both deployment shapes.
        private static readonly string[] MdServiceTypes = new[]
        {
            "_http._tcp",
            "_https._tcp",
        };

        // Properties that a TalvatixMD instance publishes on its mDNS records.
        // Instances without any of them are ignored.
        private static readonly string[] Talvatix2TxtMarkers = new[]
        {
            "instance",
            "version",
            "baseUrl",
            "bootstrapPort",
        };

        /// <summary>
        /// The currently advertised REST/HTTPS port. 0 = unset.
        /// </summary>
        public int AdvertisedRestPortHttps
        {
            get { lock (_lock) { return _restPortHttps; } }
        }

        /// <summary>
        /// Start advertising the gRPC server via Bonjour and discovering remote servers
        /// </summary>
        /// <param name="grpcPort">The port the gRPC server is listening on</param>
        /// <param name="restPort">The port the REST API server is listening on</param>
        public void Start(int grpcPort, int restPort = SysTrayApp.DefaultHttpPort, int restPortHttps = 0, string instanceNameOverride = null)
        {
            try
            {
                lock (_lock)
                {
                    _grpcPort = grpcPort;
                    _restPort = restPort;
                    _restPortHttps = restPortHttps;
                }
                // Initialize mDNS - IPv6 disabled
                _mdns = new MulticastService(null) { UseIpv6 = false };

                // Log when new network interfaces are discovered
                _mdns.NetworkInterfaceDiscovered += (s, e) =>
                {
                    foreach (var iface in e.NetworkInterfaces)
                    {
                        logger.Debug("mDNS using interface: {0} ({1})", iface.Name, iface.NetworkInterfaceType);
                    }
                };

                _serviceDiscovery = new ServiceDiscovery(_mdns);

                // Listen for service instance events
                _serviceDiscovery.ServiceInstanceDiscovered += OnServiceInstanceDiscovered;
                _serviceDiscovery.ServiceInstanceShutdown += OnServiceInstanceShutdown;

                // TXT records may arrive as a separate answer to a follow-up TXT
                // query; OnAnswerReceived recovers the ones OnServiceInstanceDiscovered
                // didn't see in time.
                _mdns.AnswerReceived += OnAnswerReceived;

                // Start advertising and discovering
                _mdns.Start();

                // Set only after the multicast service has started, because CleanUp calls Stop
                // only when this flag is true.
                lock (_lock)
                {
                    _started = true;
                }

                logger.Info("mDNS service started");

                // Create and advertise the eZdravieServer gRPC service
                // Each instance gets a unique name based on hostname to avoid conflicts
                _instanceName = instanceNameOverride ?? $"talvatix-ezs@{Environment.MachineName}";
                // The SRV port is the gRPC port. It must fit the ushort range 0–65535.
                _ezsProfile = new ServiceProfile(_instanceName, EzsServiceType, (ushort)grpcPort);
                _ezsProfile.AddProperty("grpcPort", grpcPort.ToString());
                // The plain REST port is published only while no HTTPS port is set. With 8080 and
                // 8443 the TXT carries restPortHttps=8443 and no restPort.
                if (restPort > 0 && restPortHttps == 0)
                    _ezsProfile.AddProperty("restPort", restPort.ToString());
                if (restPortHttps > 0)
                    _ezsProfile.AddProperty("restPortHttps", restPortHttps.ToString());
                _ezsProfile.AddProperty("protocol", "rest+grpc");
                _ezsProfile.AddProperty("apiVersion", "v1");

                // Explicitly add A records for local IPv4 addresses
                foreach (var addr in GetLocalIPv4Addresses())
                {
                    // The A records are named after the profile host name, so a resolver following
                    // the SRV target gets this machine's non-loopback IPv4 addresses.
                    _ezsProfile.Resources.Add(new ARecord { Name = _ezsProfile.HostName, Address = addr });
                }

                _serviceDiscovery.Advertise(_ezsProfile);

                logger.Info("Publishing mDNS service {0} (gRPC:{1}, REST:{2}, HTTPS:{3})",
                    _instanceName, grpcPort,
                    restPort > 0 && restPortHttps == 0 ? restPort.ToString() : "hidden",
                    restPortHttps > 0 ? restPortHttps.ToString() : "none");

                // Discover TalvatixMD instances
                foreach (var type in MdServiceTypes)
                {
                    _serviceDiscovery.QueryServiceInstances(type);
                    logger.Debug("Querying for {0}", type);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to start mDNS service");
                CleanUp();
            }
        }

        /// <summary>
        /// Re-announces the eZS profile with a new REST/HTTPS port. The announcement
        /// is unadvertise-then-readvertise because mDNS caches TXT records and a
        /// stale cache would leave subscribers pointing at the wrong port.
        /// </summary>
        public void UpdateRestPortHttps(int port)
        {
            ServiceProfile previous;
            ServiceProfile replacement;
            lock (_lock)
            {
                // Before Start has succeeded, or after CleanUp, there is no profile to replace.
                if (!_started || _serviceDiscovery == null || _ezsProfile == null)
                {
                    logger.Debug("UpdateRestPortHttps({0}): service not started, skipping", port);
                    return;
                }
                // Re-announcing an unchanged port would only withdraw and re-add the same records.
                if (_restPortHttps == port)
                {
                    logger.Debug("UpdateRestPortHttps({0}): already announced, skipping", port);
                    return;
                }
                logger.Info("mDNS restPortHttps changing: {0} -> {1}", _restPortHttps, port);
                // Assigned before the replacement is built so the restPort rule below sees the new
                // value. Passing 0 brings restPort back into the TXT.
                _restPortHttps = port;
                previous = _ezsProfile;
                // Build the replacement profile under the lock so any concurrent
                // Start/UpdateRestPortHttps sees a consistent (profile, restPortHttps) pair.
                replacement = new ServiceProfile(_instanceName, EzsServiceType, (ushort)_grpcPort);
                replacement.AddProperty("grpcPort", _grpcPort.ToString());
                if (_restPort > 0 && _restPortHttps == 0)
                    replacement.AddProperty("restPort", _restPort.ToString());
                if (_restPortHttps > 0)
                    replacement.AddProperty("restPortHttps", _restPortHttps.ToString());
                replacement.AddProperty("protocol", "rest+grpc");
                replacement.AddProperty("apiVersion", "v1");
                foreach (var addr in GetLocalIPv4Addresses())
                {
                    replacement.Resources.Add(new ARecord { Name = replacement.HostName, Address = addr });
                }
                _ezsProfile = replacement;
            }

            // Network calls run outside the lock. Each step has its own try, so a failed
            // unadvertise or purge still lets the re-advertise run.
            try { _serviceDiscovery.Unadvertise(previous); }
            catch (Exception ex) { logger.Warn(ex, "mDNS: failed to unadvertise previous eZS profile"); }

            // Purge the previous profile's cached records from the name server catalog
            // so the transition to the new port is deterministic.
            try
            {
                var catalog = _serviceDiscovery.NameServer?.Catalog;
                catalog?.TryRemove(previous.FullyQualifiedName, out _);
                catalog?.TryRemove(previous.HostName, out _);
            }
            catch (Exception ex) { logger.Warn(ex, "mDNS: failed to purge stale catalog entries for old eZS profile"); }

            try
            {
                _serviceDiscovery.Advertise(replacement);
                logger.Info("mDNS re-announced eZS profile (restPortHttps={0})", port);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "mDNS: failed to re-advertise eZS profile with restPortHttps={0}", port);
            }
        }


        /// <summary>
        /// Handle discovery of a new service instance on `_http._tcp` or
        /// `_https._tcp`. Only instances named `talvatix-md@...` are considered.
        /// </summary>
        private void OnServiceInstanceDiscovered(object sender, ServiceInstanceDiscoveryEventArgs e)
        {
            var name = e.ServiceInstanceName.Labels.FirstOrDefault() ?? e.ServiceInstanceName.ToString();
            if (!name.StartsWith("talvatix-md@", StringComparison.OrdinalIgnoreCase))
                return;

            logger.Debug("mDNS discovered TalvatixMD candidate: {0}", e.ServiceInstanceName);

            // HTTPS vs HTTP boundary. The full instance name includes the
            // service type suffix (e.g. "talvatix-md@hostname._https._tcp.local")
            // so we can derive the protocol locally without an SRV/TXT follow-up.
            var instanceNameStr = e.ServiceInstanceName.ToString();
            var protocol = "http";
            if (instanceNameStr.Contains("_https._tcp")) protocol = "https";

            // Resource records can ride in either the Answers or the
            // AdditionalRecords section. Pull everything available now; if
            // anything is missing we send a follow-up query below.
            var records = e.Message.AdditionalRecords.Concat(e.Message.Answers).ToList();

            SRVRecord srvRecord = null;
            // First value for each TXT key wins.
            var txtRecords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var record in records)
            {
                // The SRV record must belong to this exact instance. Only the first one found is
                // used.
                if (record is SRVRecord srv && srv.Name.Equals(e.ServiceInstanceName))
                {
                    if (srvRecord == null) srvRecord = srv;
                }
                else if (record is TXTRecord txt && txt.Name.Equals(e.ServiceInstanceName))
                {
                    foreach (var str in txt.Strings)
                    {
                        // Splits at the first '=', so values may contain '='. Entries with no '='
                        // or with an empty key (idx 0) are dropped.
                        int idx = str.IndexOf('=');
                        if (idx > 0)
                        {
                            var key = str.Substring(0, idx);
                            var val = str.Substring(idx + 1);
                            if (!txtRecords.ContainsKey(key)) txtRecords[key] = val;
                        }
                    }
                }
            }

            // Port 0 stands for "no SRV seen yet".
            int port = srvRecord?.Port ?? 0;
            var srvTargetForLookup = srvRecord?.Target;

            var addresses = new List<IPAddress>();
            if (srvTargetForLookup != null)
            {
                foreach (var record in records)
                {
                    // Only A records for the SRV target count, and duplicate addresses are
                    // skipped.
                    if (record is ARecord a && a.Name.Equals(srvTargetForLookup) && !addresses.Contains(a.Address))
                        addresses.Add(a.Address);
                }
            }

            // The entry replaces any earlier pending one for this name. The A query is sent only
            // once a target is known. Otherwise the SRV answer supplies the target later.
            if (addresses.Count == 0 || port == 0)
            {
                logger.Debug("Discovered {0} but missing addresses={1} port={2}, requesting details", name, addresses.Count, port);
                lock (_lock)
                {
                    _pending[name] = new PendingInstance
                    {
                        InstanceName = e.ServiceInstanceName,
                        Name = name,
                        Protocol = protocol,
                        Port = port,
                        Addresses = addresses,
                        Target = srvTargetForLookup,
                        Txt = txtRecords.Count > 0 ? txtRecords : null,
                    };
                }
                _mdns.SendQuery(e.ServiceInstanceName, type: DnsType.SRV);
                _mdns.SendQuery(e.ServiceInstanceName, type: DnsType.TXT);
                if (srvTargetForLookup != null)
                    _mdns.SendQuery(srvTargetForLookup, type: DnsType.A);
                return;
            }

            // Classification needs TXT, because the marker keys decide whether this is a
            // TalvatixMD server.
            if (txtRecords.Count == 0)
            {
                // SRV+A are in hand but the TXT didn't ride along. Stash the
                // partial profile and resolve when the TXT arrives.
                lock (_lock)
                {
                    _pending[name] = new PendingInstance
                    {
                        InstanceName = e.ServiceInstanceName,
                        Name = name,
                        Protocol = protocol,
                        Port = port,
                        Addresses = addresses,
                        Target = srvTargetForLookup,
                    };
                }
                _mdns.SendQuery(e.ServiceInstanceName, type: DnsType.TXT);
                logger.Debug("{0}: SRV+A seen, TXT missing — deferring classification until TXT arrives", name);
                return;
            }

            TryClassifyAndAdd(name, protocol, port, addresses, txtRecords);
        }

        /// <summary>
        /// Late-arriving answers (SRV, A and TXT records answering the follow-up
        /// queries) come through here. Match them to pending partial profiles by
        /// instance name (SRV, TXT) or SRV target (A); a profile complete with all
        /// three is classified.
        /// </summary>
        private void OnAnswerReceived(object sender, MessageEventArgs e)
        {
            // SRV first, so that an A record for its target in the same message is matched too
            var allAnswers = e.Message.Answers.Concat(e.Message.AdditionalRecords).OrderBy(r => r is SRVRecord ? 0 : 1);
            // Completed entries are collected under the lock and classified after it is released,
            // so ServersChanged handlers never run while _lock is held.
            var completed = new List<PendingInstance>();
            lock (_lock)
            {
                // Every answer is tested against every pending entry. Unrelated mDNS traffic
                // simply matches nothing.
                foreach (var pending in _pending.Values)
                {
                    foreach (var record in allAnswers)
                    {
                        if (record is SRVRecord srv && srv.Name.Equals(pending.InstanceName))
                        {
                            // A later SRV overwrites the port and target. A records that arrive
                            // afterwards are matched against the new target.
                            pending.Port = srv.Port;
                            pending.Target = srv.Target;
                        }
                        else if (record is ARecord a && a.Name.Equals(pending.Target) && !pending.Addresses.Contains(a.Address))
                            pending.Addresses.Add(a.Address);
                        else if (record is TXTRecord txt && txt.Name.Equals(pending.InstanceName))
                        {
                            // Merges into any TXT already seen. The first value per key is kept.
                            var dict = pending.Txt ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var str in txt.Strings)
                            {
                                int idx = str.IndexOf('=');
                                if (idx > 0)
                                {
                                    var key = str.Substring(0, idx);
                                    var val = str.Substring(idx + 1);
                                    if (!dict.ContainsKey(key)) dict[key] = val;
                                }
                            }
                            pending.Txt = dict;
                        }
                    }
                    // An instance is complete once it has a port, at least one address and a TXT
                    // record. A TXT record with no key=value entries still completes it, and
                    // TryClassifyAndAdd then drops it for lacking markers.
                    if (pending.Port > 0 && pending.Addresses.Count > 0 && pending.Txt != null)
                        completed.Add(pending);
                }
                // Removal waits until the loop ends because the dictionary cannot change while it
                // is being enumerated.
                foreach (var pending in completed) _pending.Remove(pending.Name);
            }

            foreach (var pending in completed)
                TryClassifyAndAdd(pending.Name, pending.Protocol, pending.Port, pending.Addresses, pending.Txt);
        }

        /// <summary>
        /// Apply marker classification, pick host address, and add to
        /// `_discoveredMdServers`.
        /// </summary>
        private void TryClassifyAndAdd(string name, string protocol, int port,
                                       List<IPAddress> addresses,
                                       Dictionary<string, string> txt)
        {
            // Only count as a TalvatixMD server if it carries at least one marker key
            // (instance/version/baseUrl/bootstrapPort).
            if (!Talvatix2TxtMarkers.Any(txt.ContainsKey))
            {
                logger.Info(
                    "Ignoring legacy talvatix-md instance {0} at {1}:{2} — no cmd/talvatix TXT markers ({3}) found. TXT keys seen: [{4}]",
                    name, addresses.FirstOrDefault(), port,
                    string.Join("/", Talvatix2TxtMarkers),
                    string.Join(",", txt.Keys));
                return;
            }

            // Local addresses are looked up again on every call, so interface changes are
            // reflected.
            var localAddrs = GetLocalIPv4Addresses().ToList();
            var preferred = PickBestAddress(addresses, localAddrs);

            lock (_lock)
            {
                // The first discovery of a name wins. Later ones with a different address or port
                // are ignored until shutdown or QueryMdServers clears the list.
                if (_discoveredMdServers.Any(s => s.Name == name)) return;
                var server = new DiscoveredServer
                {
                    Name = name,
                    Address = preferred,
                    Port = port,
                    Protocol = protocol,
                    DiscoveredAt = DateTime.Now,
                    TxtRecords = txt,
                };
                _discoveredMdServers.Add(server);
                txt.TryGetValue("instance", out var inst);
                txt.TryGetValue("version",  out var ver);
                logger.Info("Discovered cmd/talvatix server: {0} at {1} (instance={2} version={3})",
                    name, server.Url, inst ?? "?", ver ?? "?");
            }

            // Raised outside the lock, and only when a server was actually added.
            ServersChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handle shutdown of a service instance — drop any TalvatixMD entry matching
        /// the instance name.
        /// </summary>
        private void OnServiceInstanceShutdown(object sender, ServiceInstanceShutdownEventArgs e)
        {
            // Uses the same name derivation as discovery so that the removal key matches.
            var name = e.ServiceInstanceName.Labels.FirstOrDefault() ?? e.ServiceInstanceName.ToString();
            if (!name.StartsWith("talvatix-md@", StringComparison.OrdinalIgnoreCase))
                return;

            bool changed;
            lock (_lock)
            {
                changed = _discoveredMdServers.RemoveAll(s => s.Name == name) > 0;
            }

            if (changed)
            {
                logger.Info("TalvatixMD server removed: {0}", name);
                ServersChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Pick the address most likely reachable from this machine.
        /// Prefers an IPv4 on the same /24 as one of the local interfaces;
        /// falls back to the first non-loopback address advertised.
        /// </summary>
        private static string PickBestAddress(List<IPAddress> candidates, List<IPAddress> localAddrs)
        {
            // Drop loopback entries first.
            var usable = candidates.Where(a => !IPAddress.IsLoopback(a)).ToList();
            if (usable.Count == 0)
                usable = candidates; // last resort: keep the loopback

            foreach (var a in usable)
            {
                var bytes = a.GetAddressBytes();
                foreach (var local in localAddrs)
                {
                    var lb = local.GetAddressBytes();
                    if (bytes.Length == 4 && lb.Length == 4
                        && bytes[0] == lb[0] && bytes[1] == lb[1] && bytes[2] == lb[2])
                    {
                        return a.ToString();
                    }
                }
            }

            return usable.First().ToString();
        }

        /// <summary>
        /// Get local non-loopback IPv4 addresses.
        /// </summary>
        private static IEnumerable<IPAddress> GetLocalIPv4Addresses()
        {
            // Addresses come from resolving this machine's own host name, not from enumerating
            // interfaces.
            var hostEntry = Dns.GetHostEntry(Dns.GetHostName());
            return hostEntry.AddressList.Where(a =>
                a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
        }

        /// <summary>
        /// Re-query for TalvatixMD servers
        /// </summary>
        public void QueryMdServers()
        {
            if (!_started || _serviceDiscovery == null)
            {
                logger.Debug("QueryMdServers: mDNS not started, skipping");
                return;
            }

            // Pending partial profiles are cleared too, so late answers to the old queries cannot
            // complete them.
            bool changed;
            lock (_lock)
            {
                changed = _discoveredMdServers.Count > 0;
                _discoveredMdServers.Clear();
                _pending.Clear();
            }

            // Subscribers should see the cleared list before new responses arrive.
            if (changed)
                ServersChanged?.Invoke(this, EventArgs.Empty);

            logger.Debug("Re-querying for TalvatixMD servers");
            foreach (var type in MdServiceTypes)
            {
                _serviceDiscovery.QueryServiceInstances(type);
            }
        }

        public void Dispose()
        {
            CleanUp();
        }

        private void CleanUp()
        {
            // Unadvertised first, while the multicast service is still running.
            if (_serviceDiscovery != null && _ezsProfile != null)
            {
                try { _serviceDiscovery.Unadvertise(_ezsProfile); }
                catch (Exception ex) { logger.Debug(ex, "Error unadvertising mDNS service"); }
            }

            // Detach our handler before Stop so a late-arriving packet can't
            // invoke OnAnswerReceived during teardown.
            if (_mdns != null)
            {
                try { _mdns.AnswerReceived -= OnAnswerReceived; }
                catch (Exception ex) { logger.Debug(ex, "Error detaching AnswerReceived"); }

                try
                {
                    // Stop is called only if Start got past _mdns.Start().
                    if (_started)
                        _mdns.Stop();
                }
                catch (Exception ex)
                {
                    logger.Debug(ex, "Error stopping mDNS multicast");
                }

                _mdns = null;
                lock (_lock)
                {
                    _started = false;
                    _pending.Clear();
                }
            }

            if (_serviceDiscovery != null)
            {
                try { _serviceDiscovery.Dispose(); }
                catch (Exception ex) { logger.Debug(ex, "Error disposing mDNS service discovery"); }
                _serviceDiscovery = null;
            }

            _ezsProfile = null;
            logger.Info("mDNS service stopped");
        }
    }
}
