// Stand-in for the NCZI eHealth crypto libraries Iam.Client, Iam.Common and eHealth.Security.Esid: the operations of
// EhealthCryptoController done with the key of the HPRO card in the simulated-card file (CardFile, CardKeys), patient
// data from the eID card there, and a locally made SAML-like token bound to the HPRO card.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Tokens;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using BspConsulting.Security.SmartCards;
using eHealth.Security.Esid;
using Iam.Common;
using SimulatedCards;

namespace Iam.Client
{
    [Flags]
    public enum PatientData
    {
        None = 0,
        DemographiscData = 1,
        Address = 2,
        InsuranceData = 4,
        BirthNumber = 8,
        Individual = 16
    }

    public enum PresenceConfirmationLevel
    {
        None,
        PresenceNotConfirmed,
        ConfirmationTimestamp,
        ConfirmationCode,
        ConfirmationCodeWithChallenge
    }

    public class EhealthCryptoController
    {
        private const string EsidNamespace = "urn:ezs:simulated:esid";
        private const string PatientDataNamespace = "http://iam.ehealth.sk/2018-08/PatientDataResponse.xsd";
        private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(8);

        public string GetProfessionalIdentifier() => HproCard().Id;

        public SecurityToken GetSamlTokenForProfessional(string targetServiceIdentifier)
        {
            var card = HproCard();
            return new IamAuthenticationToken(card.Key, card.Id, DateTime.UtcNow, DateTime.UtcNow + TokenLifetime);
        }

        public bool IsTokenRelationshipToSmartCardValid(SecurityToken token) =>
            token is IamAuthenticationToken iamToken && CardFile.FirstCard(c => c.IsHpro)?.Key == iamToken.CardKey;

        public string CreateEsid(string identifier, SecurityToken token, string eHtalkMessage)
        {
            var card = HproCard();
            if (!IsTokenRelationshipToSmartCardValid(token))
                throw new RequestedOperationFailedException("Security token does not belong to the inserted HPRO card.");
            XNamespace ns = EsidNamespace;
            var esid = new XElement(ns + "esid",
                new XElement(ns + "patientIdentifier", identifier ?? ""),
                new XElement(ns + "professionalIdentifier", card.Id),
                new XElement(ns + "created", DateTime.UtcNow.ToString("o")));
            if (!string.IsNullOrEmpty(eHtalkMessage))
                esid.Add(new XElement(ns + "compositionHash", Sha256(eHtalkMessage)));
            var doc = new XmlDocument();
            doc.LoadXml(esid.ToString(SaveOptions.DisableFormatting));
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(SignXml(doc, CardKeys.For(card))));
        }

        public void ExtractPatientIdentifierFromEsid(string base64EncodedEsid, out string patientIdentifier,
            out CompositionHashCollection compositionsHashList, out EsidSignatureStatus signatureStatus)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(base64EncodedEsid)));
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("e", EsidNamespace);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            patientIdentifier = doc.SelectSingleNode("/e:esid/e:patientIdentifier", ns)?.InnerText;
            compositionsHashList = new CompositionHashCollection();
            foreach (XmlNode hash in doc.SelectNodes("/e:esid/e:compositionHash", ns)) compositionsHashList.Add(hash.InnerText);
            var signed = new SignedXml(doc);
            var signature = (XmlElement)doc.SelectSingleNode("/e:esid/ds:Signature", ns);
            if (signature == null) { signatureStatus = EsidSignatureStatus.Invalid; return; }
            signed.LoadXml(signature);
            signatureStatus = signed.CheckSignature() ? EsidSignatureStatus.Valid : EsidSignatureStatus.Invalid;
        }

        public string SignXmlDocumentByProfessional(string xml)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            return SignXml(doc, CardKeys.For(HproCard()));
        }

        public byte[] SignByProfessional(byte[] data) =>
            CardKeys.For(HproCard()).Key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        /// <summary>Zašifruje pre príjemcu šifrovacieho certifikátu karty: RSA-OAEP(kľúč AES + IV) a za ním AES-CBC.</summary>
        public byte[] EncryptForNzis(byte[] data)
        {
            var recipient = (RSA)new X509Certificate2(CardKeys.For(HproCard()).EncryptionCertificate).PublicKey.Key;
            using (var aes = Aes.Create())
            {
                var header = recipient.Encrypt(aes.Key.Concat(aes.IV).ToArray(), RSAEncryptionPadding.OaepSHA1);
                var body = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                return header.Concat(body).ToArray();
            }
        }

        public byte[] DecryptDataForProfessional(byte[] data)
        {
            var key = CardKeys.For(HproCard()).Key;
            var headerLength = key.KeySize / 8;
            var secret = key.Decrypt(data.Take(headerLength).ToArray(), RSAEncryptionPadding.OaepSHA1);
            using (var aes = Aes.Create())
            {
                aes.Key = secret.Take(32).ToArray();
                aes.IV = secret.Skip(32).ToArray();
                return aes.CreateDecryptor().TransformFinalBlock(data, headerLength, data.Length - headerLength);
            }
        }

        /// <summary>Údaje pacienta z vloženého eID (XML podľa PatientDataResponse.xsd), prípadne potvrdenie jeho prítomnosti.</summary>
        public string GetPatientData(PatientData personData, PresenceConfirmationLevel confirmationLevel, string challenge = null)
        {
            var eid = CardFile.FirstCard(c => c.IsEid);
            if (eid == null) throw new RequestedOperationFailedException("No eID card inserted.");
            XNamespace ns = PatientDataNamespace;
            var response = new XElement(ns + "patientDataResponse", new XAttribute("version", 1),
                new XElement(ns + "includedPatientData", personData.ToString()));
            if (confirmationLevel >= PresenceConfirmationLevel.ConfirmationTimestamp)
            {
                var timestamp = DateTime.UtcNow.ToString("o");
                var confirmation = new XElement(ns + "confirmation",
                    new XAttribute("level", confirmationLevel), new XAttribute("timestamp", timestamp));
                if (confirmationLevel >= PresenceConfirmationLevel.ConfirmationCode)
                    confirmation.Add(new XAttribute("code", Sha256(eid.JruzId + "|" + timestamp + "|" + challenge).Substring(0, 8)));
                if (confirmationLevel == PresenceConfirmationLevel.ConfirmationCodeWithChallenge)
                    confirmation.Add(new XAttribute("challenge", challenge ?? ""));
                response.Add(new XElement(ns + "presenceConfirmation", confirmation));
            }
            if ((personData & PatientData.BirthNumber) != 0) response.Add(new XElement(ns + "birthNumber", eid.BirthNumber));
            if (personData != PatientData.None) response.Add(new XElement(ns + "jruzIdentifier", eid.JruzId));
            if ((personData & PatientData.Individual) != 0)
                response.Add(new XElement(ns + "personComputerNumber", eid.Pco),
                    new XElement(ns + "personMeaninglessIdentifier", eid.Bifo));
            return response.ToString(SaveOptions.DisableFormatting);
        }

        private static CardEntry HproCard()
        {
            var readers = CardFile.Readers();
            if (readers.Count == 0) throw new NoSmartcardReadersException();
            return readers.Select(r => r.Card).FirstOrDefault(c => c != null && c.IsHpro)
                ?? throw new SmartCardNotPresentException("Health professional smart card not found.");
        }

        private static string SignXml(XmlDocument doc, CardKeys keys)
        {
            var signed = new SignedXml(doc) { SigningKey = keys.Key };
            signed.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            var reference = new Reference("") { DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256" };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signed.AddReference(reference);
            signed.KeyInfo = new KeyInfo();
            signed.KeyInfo.AddClause(new KeyInfoX509Data(new X509Certificate2(keys.SigningCertificate)));
            signed.ComputeSignature();
            doc.DocumentElement.AppendChild(doc.ImportNode(signed.GetXml(), true));
            return doc.OuterXml;
        }

        private static string Sha256(string text)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))).Replace("-", "");
        }
    }
}

namespace Iam.Common
{
    public class RequestedOperationFailedException : Exception
    {
        public RequestedOperationFailedException(string message) : base(message) { }
    }

    /// <summary>Token vydaný pre kartu HPRO; platí, kým je v čítačke tá istá karta a neuplynie ValidTo.</summary>
    public class IamAuthenticationToken : SecurityToken
    {
        private readonly string _id = "_" + Guid.NewGuid().ToString("N");
        private readonly DateTime _validFrom;
        private readonly DateTime _validTo;

        internal string CardKey { get; }
        internal string ProfessionalIdentifier { get; }

        internal IamAuthenticationToken(string cardKey, string professionalIdentifier, DateTime validFrom, DateTime validTo)
        {
            CardKey = cardKey;
            ProfessionalIdentifier = professionalIdentifier;
            _validFrom = validFrom;
            _validTo = validTo;
        }

        public override string Id => _id;
        public override ReadOnlyCollection<SecurityKey> SecurityKeys => new ReadOnlyCollection<SecurityKey>(new List<SecurityKey>());
        public override DateTime ValidFrom => _validFrom;
        public override DateTime ValidTo => _validTo;
    }
}

namespace eHealth.Security.Esid
{
    /// <summary>Odtlačky (SHA-256) správ, ku ktorým bol ESID vydaný.</summary>
    public class CompositionHashCollection : List<string>
    {
    }

    public enum EsidSignatureStatus
    {
        Valid,
        Invalid
    }
}
