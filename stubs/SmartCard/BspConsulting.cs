// Stand-in for BspConsulting.Security.SmartCards (the NCZI card reader library): readers and cards of the
// simulated-card file (CardFile); an HPRO card shows its three certificates (authentication, signing, encryption).
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using SimulatedCards;

namespace BspConsulting.Security.SmartCards
{
    /// <summary>ClientAuthentication a eHealthSigning sú iné mená pre Authentication a Signing.</summary>
    public enum CertificatePurpose
    {
        Authentication,
        Signing,
        Encryption,
        ClientAuthentication = Authentication,
        eHealthSigning = Signing
    }

    public class NoSmartcardReadersException : Exception
    {
        public NoSmartcardReadersException() : base("No smart card reader found.") { }
    }

    public class SmartCardNotPresentException : Exception
    {
        public SmartCardNotPresentException(string message) : base(message) { }
    }

    public class UnknownSmartCardException : Exception
    {
        public UnknownSmartCardException(string message) : base(message) { }
    }

    public class X509SmartCardCertificate2 : X509Certificate2
    {
        public X509SmartCardCertificate2(byte[] rawData) : base(rawData) { }
    }

    public sealed class SmartCardManager
    {
        private static readonly SmartCardManager Manager = new SmartCardManager();

        public static SmartCardManager GetManager() => Manager;

        public bool IsSmartcardReaderPresent => CardFile.Readers().Count > 0;

        public bool IsSmartcardPresent => CardFile.Readers().Any(r => r.Card != null);

        public string[] GetAvailableReaders() => CardFile.Readers().Select(r => r.Name).ToArray();

        /// <summary>Je v čítačke karta, ktorú knižnica vie čítať (karta HPRO).</summary>
        public bool CheckIfCardPresent(string reader) => CardFile.CardIn(reader)?.IsHpro == true;

        public SmartCard GetCard(string reader)
        {
            var card = CardFile.CardIn(reader);
            if (card == null) throw new SmartCardNotPresentException("No smart card in reader " + reader + ".");
            if (!card.IsHpro) throw new UnknownSmartCardException("Unknown smart card (ATR " + card.Atr + ").");
            return new SmartCard(card);
        }
    }

    public sealed class SmartCard : IDisposable
    {
        private readonly CardEntry _card;

        internal SmartCard(CardEntry card)
        {
            _card = card;
        }

        public bool IsIntroduced => true;

        public string[] Names => new[] { "NCZI HPRO " + _card.Name };

        public X509SmartCardCertificate2[] GetAvailableCertificates()
        {
            var keys = CardKeys.For(_card);
            return new[] { keys.AuthenticationCertificate, keys.SigningCertificate, keys.EncryptionCertificate }
                .Select(raw => new X509SmartCardCertificate2(raw)).ToArray();
        }

        public void Dispose() { }
    }
}
