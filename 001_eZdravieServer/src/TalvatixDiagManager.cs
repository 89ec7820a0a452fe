using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using Sodium;

namespace eZdravieServer
{
    /// <summary>
    /// Registrácia vzdialenej diagnostiky na platforme podpory (rovnaká adresa ako SupportUploader).
    /// Inštalácia má vlastný pár kľúčov X25519 (súkromný kľúč chránený DPAPI) uložený pre používateľa
    /// v %APPDATA%\TalvatixEZdravie\diag.json; verejný kľúč sa kopíruje podpore.
    ///
    /// Protokol (JSON):
    /// - POST {supportUploadUrl}/v1/diag/register {"publicKey","machine","clientVersion"}
    ///   → {"sealedClientId" (Base64 sealed box s id klienta pre náš verejný kľúč),"registeredAt"}
    /// - POST {supportUploadUrl}/v1/diag/heartbeat {"clientId","machine","clientVersion"} → 200 (404 = neznámy klient)
    /// </summary>
    public sealed class TalvatixDiagManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Single instance. The state file is per user under ApplicationData, and its folder is
        /// created on first Save.
        /// </summary>
        public static TalvatixDiagManager Instance { get; } = new TalvatixDiagManager(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalvatixEZdravie", "diag.json"));

        /// <summary>Interval heartbeatu, kým je inštalácia zaregistrovaná.</summary>
        internal static TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(5);

        /// <summary>Uložený stav registrácie.</summary>
        public sealed class RegistrationInfo
        {
            public string PublicKey { get; set; }
            /// <summary>
            /// Holds the DPAPI-protected Base64 of the raw private key, never the plain key.
            /// </summary>
            public string PrivateKey { get; set; } // PinProtection.Protect (DPAPI)
            public string ClientId { get; set; }
            public DateTime? RegisteredAt { get; set; }
        }

        private readonly string _stateFile;
        private readonly RegistrationInfo _state;
        private Task _daemon;

        internal TalvatixDiagManager(string stateFile)
        {
            _stateFile = stateFile;
            try
            {
                if (File.Exists(stateFile))
                    _state = JsonConvert.DeserializeObject<RegistrationInfo>(File.ReadAllText(stateFile));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Stav registrácie diagnostiky sa nedá načítať");
            }
            // A missing or unreadable file, or one lacking either key, gets a fresh key pair. The
            // file is overwritten, so any stored ClientId is lost and registration must be
            // repeated.
            if (_state?.PublicKey == null || _state.PrivateKey == null)
            {
                try
                {
                    var keys = PublicKeyBox.GenerateKeyPair();
                    _state = new RegistrationInfo
                    {
                        PublicKey = Convert.ToBase64String(keys.PublicKey),
                        PrivateKey = PinProtection.Protect(Convert.ToBase64String(keys.PrivateKey)),
                    };
                    Save();
                }
                catch (Exception ex)
                {
                    // Bez libsodium alebo DPAPI nie je kľúč (PublicKey = null, menu ukáže chybu).
                    Logger.Error(ex, "Kľúč diagnostiky sa nepodarilo vytvoriť");
                    // The empty state keeps PublicKey and ClientId null. RegisterAsync then fails
                    // and IsRegistered is false.
                    _state = new RegistrationInfo();
                }
            }
        }

        public string PublicKey => _state.PublicKey;

        public bool IsRegistered => _state.ClientId != null;

        public RegistrationInfo GetRegistrationInfo() => _state;

        /// <summary>Zaregistruje verejný kľúč na platforme podpory; id klienta príde zapečatené pre náš kľúč.</summary>
        public async Task RegisterAsync()
        {
            // Throws HttpRequestException on a non-2xx reply. State is only changed after the
            // reply is opened successfully.
            JObject reply = await PostAsync("/v1/diag/register", new JObject
            {
                ["publicKey"] = _state.PublicKey,
                ["machine"] = Environment.MachineName,
                ["clientVersion"] = typeof(TalvatixDiagManager).Assembly.GetName().Version.ToString(),
            }).ConfigureAwait(false);
            byte[] privateKey = Convert.FromBase64String(PinProtection.Unprotect(_state.PrivateKey));
            // Opening the sealed box needs both halves of our pair. A box sealed for another key
            // throws, and nothing is saved.
            byte[] clientId = SealedPublicKeyBox.Open(Convert.FromBase64String((string)reply["sealedClientId"]), privateKey, Convert.FromBase64String(_state.PublicKey));
            _state.ClientId = Encoding.UTF8.GetString(clientId);
            // Falls back to the local UTC time when the server sends no registeredAt.
            _state.RegisteredAt = (DateTime?)reply["registeredAt"] ?? DateTime.UtcNow;
            Save();
            Logger.Info("Diagnostika zaregistrovaná: {0}", _state.ClientId);
        }

        /// <summary>Spustí (raz) heartbeat na pozadí; beží, kým je inštalácia zaregistrovaná.</summary>
        public Task StartDaemonAsync()
        {
            // The lock on this prevents two concurrent callers from both starting a loop. A
            // finished loop, for example after deregistration, may be restarted.
            lock (this)
            {
                if (_daemon == null || _daemon.IsCompleted)
                    _daemon = Task.Run(HeartbeatLoopAsync);
            }
            // Returns at once. The heartbeat runs detached, and its exceptions are handled inside
            // the loop.
            return Task.CompletedTask;
        }

        private async Task HeartbeatLoopAsync()
        {
            // The loop condition is checked only after each delay. After a 404 the loop therefore
            // still waits one HeartbeatInterval (5 min by default) before it ends.
            while (IsRegistered)
            {
                try
                {
                    await PostAsync("/v1/diag/heartbeat", new JObject
                    {
                        ["clientId"] = _state.ClientId,
                        ["machine"] = Environment.MachineName,
                        ["clientVersion"] = typeof(TalvatixDiagManager).Assembly.GetName().Version.ToString(),
                    }).ConfigureAwait(false);
                }
                catch (HttpRequestException ex) when (ex.Data["StatusCode"] is System.Net.HttpStatusCode.NotFound)
                {
                    // Platforma klienta nepozná: registrácia neplatí, heartbeat končí.
                    Logger.Warn(ex, "Diagnostika už nie je zaregistrovaná");
                    _state.ClientId = null;
                    _state.RegisteredAt = null;
                    Save();
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Heartbeat diagnostiky zlyhal");
                }
                // The delay follows every attempt, success or failure, so retries never come
                // faster than HeartbeatInterval.
                await Task.Delay(HeartbeatInterval).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Uses the shared static HttpClient with a 30 s timeout. A 2xx reply whose body is not
        /// JSON throws from JObject.Parse.
        /// </summary>
        private static async Task<JObject> PostAsync(string path, JObject body)
        {
            using (var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await HttpClient.PostAsync(SupportUploader.ApiBaseUrl + path, content).ConfigureAwait(false))
            {
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException("POST " + path + " vrátil " + (int)response.StatusCode + ": " + text) { Data = { ["StatusCode"] = response.StatusCode } };
                return JObject.Parse(text);
            }
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_stateFile));
            File.WriteAllText(_stateFile, JsonConvert.SerializeObject(_state, Formatting.Indented));
        }
    }
}
