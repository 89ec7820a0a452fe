using System;
using Newtonsoft.Json;

namespace eZdravieServer
{
    /// <summary>Režim spárovania s Talvatix Serverom.</summary>
    public enum MdMode
    {
        /// <summary>Talvatix Server vydal eZS certifikát pre jeho HTTPS listener.</summary>
        Issued,
        /// <summary>eZS si zapamätal odtlačok TLS certifikátu Talvatix Servera namiesto prijatia certifikátu.</summary>
        Pinned
    }

    /// <summary>
    /// Jedno spojenie s Talvatix Serverom (MD konektor). Ukladá sa v Settings.MdServers;
    /// API kľúč je tam chránený cez DPAPI.
    /// </summary>
    public class TalvatixMdConnection
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public MdMode Mode { get; set; }
        public string PinnedCertFingerprint { get; set; }
        /// <summary>Adresa Talvatix Servera, z ktorej sa spojenie nadviazalo.</summary>
        public string SourceAddress { get; set; }
        public DateTime? LastSeenUtc { get; set; }
        public string LastSeenIp { get; set; }
        public long CallCount { get; set; }

        /// <summary>
        /// Kept out of JSON so the plain key is never written to the settings file; ProtectedApiKey
        /// below carries it under the name "ApiKey".
        /// </summary>
        [JsonIgnore]
        internal string ApiKey { get; set; }

        /// <summary>
        /// Newtonsoft reads and writes this private property because of JsonProperty. Saving runs
        /// the getter and stores the protected form; loading runs the setter, which fills ApiKey.
        /// </summary>
        [JsonProperty("ApiKey")]
        private string ProtectedApiKey
        {
            get => PinProtection.Protect(ApiKey);
            set => ApiKey = PinProtection.Unprotect(value);
        }
    }

    /// <summary>Chyba prihlásenia do Talvatix Servera; Message sa zobrazí v prihlasovacom dialógu.</summary>
    public class TalvatixMdAuthException : Exception
    {
        public TalvatixMdAuthException(string message) : base(message) { }
    }
}
