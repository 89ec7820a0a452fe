using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;

namespace eZdravieServer
{
    /// <summary>
    /// Spojenia s Talvatix Servermi (MD konektory): prihlásenie (issued režim — Talvatix Server vydá
    /// HTTPS certifikát pre eZS), pripnutie (pinned režim — zapamätá sa odtlačok TLS certifikátu servera),
    /// odhlásenie, overenie API kľúča a audit volaní.
    ///
    /// Protokol (JSON cez HTTP/HTTPS, url = adresa Talvatix Servera):
    /// - POST {url}/api/ezs/login {"username","password","mode":"issued"|"pinned","hostName":"&lt;stroj&gt;.local"}
    ///   → 200 {"id","name","apiKey"} a v issued režime aj {"pfx" (Base64 PKCS#12),"pfxPassword","caPem"};
    ///   inak {"error":"…"} (text sa zobrazí používateľovi)
    /// - POST {url}/api/ezs/logout s hlavičkou "Authorization: Bearer &lt;apiKey&gt;" → 200
    /// </summary>
    public sealed class TalvatixMdAuthManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static TalvatixMdAuthManager Instance { get; } = new TalvatixMdAuthManager();

        /// <summary>Audit (posledné volanie, počet volaní) sa ukladá s týmto oneskorením.</summary>
        internal static TimeSpan AuditSaveDelay = TimeSpan.FromSeconds(30);

        private readonly object _lock = new object();
        private readonly List<TalvatixMdConnection> _connections;
        private Timer _auditSaveTimer;

        /// <summary>Pri každom prihlásení a odhlásení (môže prísť mimo UI vlákna).</summary>
        public event EventHandler ConnectionChanged;

        internal TalvatixMdAuthManager()
        {
            try
            {
                // An empty or absent setting deserializes to null. The line below turns that, or a
                // parse failure, into an empty list.
                _connections = JsonConvert.DeserializeObject<List<TalvatixMdConnection>>(Properties.Settings.Default.MdServers ?? "");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Uložené Talvatix spojenia sa nedajú načítať");
            }
            _connections = _connections ?? new List<TalvatixMdConnection>();
        }

        public IReadOnlyList<TalvatixMdConnection> Connections
        {
            // Returns a copy taken under the lock, so callers may enumerate it while connections
            // change.
            get { lock (_lock) { return _connections.ToList().AsReadOnly(); } }
        }

        public bool HasAny
        {
            get { lock (_lock) { return _connections.Count > 0; } }
        }

        /// <summary>Je prihlásený aspoň jeden Talvatix Server (vtedy má bežať HTTPS).</summary>
        public bool IsConnected => HasAny;

        public TalvatixMdConnection FindByApiKey(string apiKey)
        {
            // A null or empty key never matches, even if a stored connection has an empty ApiKey.
            if (string.IsNullOrEmpty(apiKey)) return null;
            lock (_lock)
            {
                return _connections.FirstOrDefault(c => c.ApiKey == apiKey);
            }
        }

        public Task LoginAsync(string url, string username, string password)
        {
            return AddAsync(url, username, password, MdMode.Issued);
        }

        public Task AddPinnedTalvatixAsync(string url, string username, string password)
        {
            return AddAsync(url, username, password, MdMode.Pinned);
        }

        private async Task AddAsync(string url, string username, string password, MdMode mode)
        {
            url = url.TrimEnd('/');
            string fingerprint = null;
            var handler = new HttpClientHandler();
            if (mode == MdMode.Pinned)
            {
                // Pripína sa TLS certifikát servera: cez http:// nie je čo pripnúť.
                if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    throw new TalvatixMdAuthException("Pripnutie vyžaduje adresu https:// Talvatix servera.");
                handler.ServerCertificateCustomValidationCallback = (msg, cert, chain, errors) =>
                {
                    // The fingerprint is SHA-256 over the certificate's DER bytes as uppercase hex
                    // pairs joined by ':'. 32 bytes give 95 characters, e.g. "AB:CD:…".
                    using (var sha = SHA256.Create())
                        fingerprint = BitConverter.ToString(sha.ComputeHash(cert.RawData)).Replace('-', ':');
                    return true;
                };
            }

            var request = new JObject
            {
                ["username"] = username,
                ["password"] = password,
                ["mode"] = mode == MdMode.Pinned ? "pinned" : "issued",
                ["hostName"] = Environment.MachineName + ".local",
            };
            JObject reply = await PostAsync(handler, url + "/api/ezs/login", request, null).ConfigureAwait(false);
            var conn = new TalvatixMdConnection
            {
                Id = (string)reply["id"],
                Name = (string)reply["name"],
                Url = url,
                Mode = mode,
                PinnedCertFingerprint = fingerprint,
                SourceAddress = new Uri(url).Host,
                ApiKey = (string)reply["apiKey"],
            };
            // Checked after the login call succeeds, so a 2xx reply without id or apiKey still
            // fails and nothing is stored.
            if (string.IsNullOrEmpty(conn.Id) || string.IsNullOrEmpty(conn.ApiKey))
                throw new TalvatixMdAuthException("Talvatix server vrátil neplatnú odpoveď (chýba id alebo API kľúč).");

            if (mode == MdMode.Issued)
            {
                string pfx = (string)reply["pfx"];
                if (string.IsNullOrEmpty(pfx))
                    throw new TalvatixMdAuthException("Talvatix server nevydal HTTPS certifikát.");
                // Certifikát musí byť uložený skôr, než ConnectionChanged naštartuje HTTPS.
                CertificateStorage.SavePfx(Convert.FromBase64String(pfx), (string)reply["pfxPassword"] ?? "");
                if (!string.IsNullOrEmpty((string)reply["caPem"]))
                    CertificateStorage.SaveCaCert((string)reply["caPem"]);
            }

            lock (_lock)
            {
                // Logging in again to the same URL (case-insensitive) replaces the earlier
                // connection and its API key. No logout is sent for the old key.
                _connections.RemoveAll(c => string.Equals(c.Url, url, StringComparison.OrdinalIgnoreCase));
                _connections.Add(conn);
            }
            Logger.Info("Talvatix server {0} ({1}) pripojený v režime {2}", conn.Name, url, mode);
            // Save and ConnectionChanged run outside the lock. Handlers may call back into this
            // manager without deadlocking.
            Save();
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public async Task LogoutAsync(string id)
        {
            TalvatixMdConnection conn;
            lock (_lock)
            {
                // An unknown id is a no-op: nothing is saved and no event is raised.
                conn = _connections.FirstOrDefault(c => c.Id == id);
                if (conn == null) return;
                _connections.Remove(conn);
            }
            // The local removal is persisted before the remote call, so it stands even if the
            // server is unreachable.
            Save();
            try
            {
                // Sends the connection's own API key as a Bearer token. A fresh handler is used
                // because pinning applies only to the login handler.
                await PostAsync(new HttpClientHandler(), conn.Url + "/api/ezs/logout", new JObject { ["id"] = conn.Id }, conn.ApiKey)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Lokálne je spojenie zrušené tak či tak; API kľúč už eZS neprijme.
                Logger.Warn(ex, "Odhlásenie na Talvatix serveri {0} zlyhalo", conn.Url);
            }
            Logger.Info("Talvatix server {0} odpojený", conn.Name);
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }

        public async Task LogoutAllAsync()
        {
            // Iterates the Connections snapshot, so LogoutAsync removing items does not disturb
            // the loop.
            foreach (var conn in Connections)
            {
                await LogoutAsync(conn.Id).ConfigureAwait(false);
            }
        }

        /// <summary>Audit úspešného volania od MD konektora; uloží sa s oneskorením <see cref="AuditSaveDelay"/>.</summary>
        public void RecordCall(string connectionId, string clientIp)
        {
            lock (_lock)
            {
                var conn = _connections.FirstOrDefault(c => c.Id == connectionId);
                if (conn == null) return;
                conn.LastSeenUtc = DateTime.UtcNow;
                conn.LastSeenIp = clientIp;
                conn.CallCount++;
                // Debounces saves. Only one timer exists at a time, so all calls within
                // AuditSaveDelay (30 s by default) are written by a single Save.
                if (_auditSaveTimer == null)
                {
                    // The field keeps the one-shot timer referenced until it fires.
                    _auditSaveTimer = new Timer(_ =>
                    {
                        // The field is cleared before saving, so a call arriving during Save
                        // schedules a new write instead of being lost.
                        lock (_lock) { _auditSaveTimer = null; }
                        Save();
                    }, null, AuditSaveDelay, Timeout.InfiniteTimeSpan);
                }
            }
        }

        private void Save()
        {
            try
            {
                string json;
                // Only serialization runs under the lock. The settings write happens outside it.
                lock (_lock) { json = JsonConvert.SerializeObject(_connections); }
                Properties.Settings.Default.MdServers = json;
                Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Talvatix spojenia sa nepodarilo uložiť");
            }
        }

        private static async Task<JObject> PostAsync(HttpClientHandler handler, string url, JObject body, string apiKey)
        {
            // The client disposes the handler with it, so each handler passed in is used for one
            // request only.
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) })
            using (var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json"))
            {
                if (apiKey != null)
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiKey);
                using (var response = await client.PostAsync(url, content).ConfigureAwait(false))
                {
                    string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    JObject json = null;
                    // A non-JSON body is tolerated here so that an error status still produces a
                    // message with the HTTP code.
                    try { json = JObject.Parse(text); } catch (JsonException) { }
                    if (!response.IsSuccessStatusCode)
                    {
                        // Prefers the server's "error" text, which is shown to the user, over the
                        // generic HTTP status message.
                        throw new TalvatixMdAuthException((string)json?["error"]
                            ?? $"Talvatix server odmietol požiadavku (HTTP {(int)response.StatusCode}).");
                    }
                    return json ?? throw new TalvatixMdAuthException("Talvatix server vrátil neplatnú odpoveď.");
                }
            }
        }
    }
}
