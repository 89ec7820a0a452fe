using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using BspConsulting.Security.SmartCards;
using CertificatesDll;
using Google.Protobuf;
using Grpc.Core;
using ValdaTro;
using Xunit;

namespace Tests.Crypto
{
    /// <summary>
    /// Classes in this collection share one card file and one server, so xUnit runs them one at a
    /// time.
    /// </summary>
    [Collection("SimulatedCards")]
    public sealed class NcziCryptoTests
    {
        private readonly SimulatedCardsFixture _cards;
        private NcziCrypto.NcziCryptoClient Client => _cards.Client;

        public NcziCryptoTests(SimulatedCardsFixture cards)
        {
            _cards = cards;
            // xUnit builds a new instance for every test, so each test starts with both cards
            // inserted, whatever the previous test wrote.
            _cards.Write(hpro: true, eid: true);
        }

        [Fact]
        public void HealthProfessionalIdentifierComesFromTheHproCard()
        {
            Assert.Equal(SimulatedCardsFixture.HproId, Client.GetHealthProfessionalIdentifier(new Empty()).IdZdravotnehoPracovnika);
        }

        [Fact]
        public void SignaturesVerifyWithTheCardsSigningCertificate()
        {
            // Non-ASCII text makes the signature cover the UTF-8 bytes, not a single-byte
            // encoding.
            var data = Encoding.UTF8.GetBytes("dávka na podpis");
            var signature = Client.SignByHealthProfessional(new Document { Buffer = ByteString.CopyFrom(data) }).Buffer.ToByteArray();
            var certificate = SCManager.GetHealthProfessionalCertificate(CertificatePurpose.Signing, CertificateStoreType.SmartCard);
            var key = (RSA)certificate.PublicKey.Key;
            // The server's signature must be RSA over SHA-256 with PKCS#1 v1.5 padding; any other
            // scheme fails here.
            Assert.True(key.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            var signedXml = Client.SignXmlDocumentByHealthProfessional(new SignDocument
            {
                Doc = new Document { Buffer = ByteString.CopyFromUtf8("<sprava><obsah>x</obsah></sprava>") }
            }).Buffer.ToStringUtf8();
            // Whitespace is preserved so the document is checked exactly as it was signed;
            // reformatting it would change the digested content.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(signedXml);
            var check = new SignedXml(doc);
            check.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // With true, only the signature is checked against the certificate's key; the
            // certificate chain is not validated.
            Assert.True(check.CheckSignature(certificate, true));
        }

        [Fact]
        public void EncryptedDataDecryptsWithTheCard()
        {
            var data = Encoding.UTF8.GetBytes(new string('a', 1000));
            var encrypted = Client.EncryptForNzis(new Document { Buffer = ByteString.CopyFrom(data) });
            // Guards against a call that returns its input unchanged, which would still round-trip
            // below.
            Assert.NotEqual(data, encrypted.Buffer.ToByteArray());
            Assert.Equal(data, Client.DecryptDataForHealthProfessional(encrypted).Buffer.ToByteArray());
        }

        [Fact]
        public void EsidCarriesTheIdentifierItWasCreatedForAlsoAfterACardSwap()
        {
            var esid = Client.CreateEsid(new EsidRequest
            {
                IdZdravotnehoPracovnika = "1000123456",
                EHtalkMessage = new Document { Buffer = ByteString.CopyFromUtf8("<eHtalk/>") }
            }).Esid;
            var extracted = Client.ExtractPatientIdentifierFromEsid(new Document { Buffer = ByteString.CopyFromUtf8(esid) });
            Assert.Equal("1000123456", extracted.IdPacienta);

            // The card is swapped for the other HPRO card and the eID card stays in. The
            // identifier must still come from the request, not from the card. The constructor
            // restores the default cards for the next test.
            _cards.Write(hpro: false, eid: true, otherHpro: true);
            // The second request has no eHtalk message.
            esid = Client.CreateEsid(new EsidRequest { IdZdravotnehoPracovnika = "1000123456" }).Esid;
            Assert.Equal("1000123456", Client.ExtractPatientIdentifierFromEsid(new Document { Buffer = ByteString.CopyFromUtf8(esid) }).IdPacienta);
        }

        [Fact]
        public void PatientDataAndIdentifierComeFromTheEidCard()
        {
            var data = Client.GetPatientData(new Empty());
            // The expected values are jruzId, birthNumber, bifo and pco of the eID card in
            // SimulatedCardsFixture.
            Assert.Equal(("1000123456", "8001011234", "9012345678", "0051234567"), (data.IdJruz, data.Rc, data.IdMeaningless, data.Pco));
            Assert.Equal("1000123456", Client.GetPatientIdentifier(new Empty()).IdPacienta);
        }

        [Fact]
        public void PresenceIsConfirmedOnlyWithAnEidCard()
        {
            var inserted = Client.GetPatientPresenceConfirmation(new GetPatientPresenceConfirmationRequest());
            Assert.True(inserted.IsPresent);
            Assert.Contains("ConfirmationTimestamp", inserted.XmlConfirmation);
            // Chalenge is the request field's name as it stands; the challenge must be echoed in
            // the XML.
            var withPin = Client.GetPatientPresenceConfirmation(new GetPatientPresenceConfirmationRequest { RequirePin = true, Chalenge = "k1" });
            Assert.Contains("challenge=\"k1\"", withPin.XmlConfirmation);

            _cards.Write(hpro: true, eid: false);
            // Without an eID card, presence is refused as Cancelled rather than answered with
            // IsPresent false.
            var ex = Assert.Throws<RpcException>(() => Client.GetPatientPresenceConfirmation(new GetPatientPresenceConfirmationRequest()));
            Assert.Equal(StatusCode.Cancelled, ex.StatusCode);
        }

        [Fact]
        public void MessageIdsAreGuidsAndGeneratedIdsEndWithALuhnDigit()
        {
            Assert.True(Guid.TryParse(Client.generateMessageId(new Empty()).Id, out _));
            foreach (var day in new[] { 0, 15 })
            {
                var id = Client.generateId(new GenerateIdRequest { Day = day }).Id;
                // 21 characters: a 10-digit part, the same 10 digits again, and one check digit.
                Assert.Equal(21, id.Length);
                Assert.Equal(id.Substring(0, 10), id.Substring(10, 10));
                // The check runs over 11 digits, the first ten plus the last. They are reversed so
                // that index 0 is the check digit.
                var digits = (id.Substring(0, 10) + id.Substring(20)).Select(c => c - '0').Reverse().ToArray();
                // Luhn: every second digit from the right is doubled, and 9 is subtracted when the
                // result exceeds 9 (7 gives 14, then 5). A valid total is a multiple of 10.
                var sum = digits.Select((d, i) => i % 2 == 0 ? d : d * 2 > 9 ? d * 2 - 9 : d * 2).Sum();
                Assert.Equal(0, sum % 10);
            }
        }

        [Fact]
        public void WithoutTheCardTheCallerGetsTheCardError()
        {
            // The readers stay present but the HPRO card is removed, which gives a different
            // message from having no readers at all.
            _cards.Write(hpro: false, eid: true);
            var noCard = Assert.Throws<RpcException>(() => Client.SignByHealthProfessional(new Document { Buffer = ByteString.CopyFromUtf8("x") }));
            Assert.Equal(StatusCode.Cancelled, noCard.StatusCode);
            Assert.Contains("smart card not found", noCard.Status.Detail);

            _cards.Write(hpro: false, eid: false, readers: false);
            var noReader = Assert.Throws<RpcException>(() => Client.EncryptForNzis(new Document { Buffer = ByteString.CopyFromUtf8("x") }));
            Assert.Contains("No smart card reader", noReader.Status.Detail);
        }
    }
}
