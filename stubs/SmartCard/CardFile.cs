// Stand-in core for the card reader and the NCZI card libraries: reads the simulated-card file named by the
// environment variable EZS_SIMULATED_CARDS (readers, and the card inserted in each) and makes each card's key and
// certificates from its entry. Used by the PCSC, BspConsulting, Iam.Client and eHealth.Security.Esid stand-ins.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace SimulatedCards
{
    internal sealed class CardFileContent
    {
        [JsonProperty("readers")] public List<ReaderEntry> Readers { get; set; } = new List<ReaderEntry>();
    }

    internal sealed class ReaderEntry
    {
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("card")] public CardEntry Card { get; set; }
    }

    /// <summary>Karta v čítačke: "hpro" (zdravotnícky pracovník), "eid" (občiansky preukaz pacienta) alebo iná (neznáma).</summary>
    internal sealed class CardEntry
    {
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("atr")] public string Atr { get; set; }
        // hpro
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("pin")] public string Pin { get; set; }
        [JsonProperty("validFrom")] public DateTime? ValidFrom { get; set; }
        [JsonProperty("validTo")] public DateTime? ValidTo { get; set; }
        // eid
        [JsonProperty("birthNumber")] public string BirthNumber { get; set; }
        [JsonProperty("jruzId")] public string JruzId { get; set; }
        [JsonProperty("bifo")] public string Bifo { get; set; }
        [JsonProperty("pco")] public string Pco { get; set; }

        public bool IsHpro => string.Equals(Type, "hpro", StringComparison.OrdinalIgnoreCase);
        public bool IsEid => string.Equals(Type, "eid", StringComparison.OrdinalIgnoreCase);

        /// <summary>Totožnosť karty: iná hodnota = vymenená karta.</summary>
        public string Key => Type + "|" + Id + "|" + BirthNumber + "|" + Atr;

        public byte[] AtrBytes()
        {
            var hex = (Atr ?? "").Replace(" ", "").Replace(":", "");
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }
    }

    internal static class CardFile
    {
        public const string EnvironmentVariable = "EZS_SIMULATED_CARDS";

        /// <summary>Aktuálny obsah súboru; bez premennej alebo súboru žiadne čítačky.</summary>
        public static List<ReaderEntry> Readers()
        {
            var path = Environment.GetEnvironmentVariable(EnvironmentVariable);
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new List<ReaderEntry>();
            string text;
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                text = reader.ReadToEnd();
            var content = JsonConvert.DeserializeObject<CardFileContent>(text);
            return content?.Readers?.Where(r => !string.IsNullOrEmpty(r.Name)).ToList() ?? new List<ReaderEntry>();
        }

        public static CardEntry CardIn(string reader) =>
            Readers().FirstOrDefault(r => string.Equals(r.Name, reader, StringComparison.OrdinalIgnoreCase))?.Card;

        public static CardEntry FirstCard(Func<CardEntry, bool> predicate) =>
            Readers().Select(r => r.Card).FirstOrDefault(c => c != null && predicate(c));
    }

    /// <summary>Kľúč a certifikáty karty HPRO, vyrobené z jej záznamu raz za beh procesu.</summary>
    internal sealed class CardKeys
    {
        public const string OidClientAuthentication = "1.3.6.1.5.5.7.3.2";
        public const string OidDocumentSigning = "1.3.6.1.4.1.311.10.3.12";
        public const string OidEncryptingFileSystem = "1.3.6.1.4.1.311.10.3.4";

        private static readonly ConcurrentDictionary<string, CardKeys> Cache = new ConcurrentDictionary<string, CardKeys>();

        public RSA Key { get; }
        public string Subject { get; }
        public byte[] AuthenticationCertificate { get; }
        public byte[] SigningCertificate { get; }
        public byte[] EncryptionCertificate { get; }

        public static CardKeys For(CardEntry card) => Cache.GetOrAdd(card.Key + "|" + card.ValidFrom + "|" + card.ValidTo, _ => new CardKeys(card)); // obnovená karta = nové certifikáty

        private CardKeys(CardEntry card)
        {
            var rsa = new RSACryptoServiceProvider(1024); // simulácii stačí; 2048 bitov sa pod Mono generuje sekundy
            Key = rsa;
            Subject = string.Format("CN={0} {1}, SERIALNUMBER={1}, OU={1}, OU=Zdravotnicky pracovnik, O=NCZI, C=SK", card.Name, card.Id);
            var from = card.ValidFrom ?? DateTime.Today.AddYears(-1);
            var to = card.ValidTo ?? DateTime.Today.AddYears(4);
            var keyPair = DotNetUtilities.GetRsaKeyPair(rsa);
            byte[] Make(int serial, int keyUsage, string eku)
            {
                var gen = new X509V3CertificateGenerator();
                var name = new X509Name(true, Subject);
                gen.SetSerialNumber(BigInteger.ValueOf(serial));
                gen.SetIssuerDN(name);
                gen.SetSubjectDN(name);
                gen.SetNotBefore(from.ToUniversalTime());
                gen.SetNotAfter(to.ToUniversalTime());
                gen.SetPublicKey(keyPair.Public);
                gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(keyUsage));
                gen.AddExtension(X509Extensions.ExtendedKeyUsage, false,
                    new ExtendedKeyUsage(new List<DerObjectIdentifier> { new DerObjectIdentifier(eku) }));
                return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private)).GetEncoded();
            }
            AuthenticationCertificate = Make(1, KeyUsage.DigitalSignature, OidClientAuthentication);
            SigningCertificate = Make(2, KeyUsage.DigitalSignature | KeyUsage.NonRepudiation, OidDocumentSigning);
            EncryptionCertificate = Make(3, KeyUsage.KeyEncipherment, OidEncryptingFileSystem);
        }
    }
}
