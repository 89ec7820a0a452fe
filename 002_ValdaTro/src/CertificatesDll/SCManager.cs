using BspConsulting.Security.SmartCards;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace CertificatesDll
{
    public class SCManager
	{
        public const string CertificateSubjectPattern = "^.*OU=[a-z,A-Z,0-9,-,_, \"]+,\\sOU=Zdravotnicky\\spracovnik,\\sO=NCZI,\\sC=SK$";
        public const string NezprCertificateSubjectPattern = "^.*OU=[a-z,A-Z,0-9,-,_, \"]+,\\sOU=Nezdravotnicky\\spracovnik,\\sO=NCZI,\\sC=SK$";

        /// <summary>
        /// Matches from both subject patterns are pooled, and exactly one certificate may match
        /// across them.
        /// </summary>
        static public X509Certificate2 GetHealthProfessionalCertificate(CertificatePurpose purpose, CertificateStoreType storeType)
		{
            var smartcardsManager = SmartCardManager.GetManager();

            X509Certificate2Collection suitableCertificates = CertificatesHelper.FindSuitableCertificate(
                CertificateSubjectPattern, purpose, storeType);

            X509Certificate2Collection suitableNezprCertificates = CertificatesHelper.FindSuitableCertificate(
                NezprCertificateSubjectPattern, purpose, storeType);

            suitableCertificates.AddRange(suitableNezprCertificates);

            // When nothing matches, the exception type reports the cause: no reader, a card
            // present with no suitable certificate, or no card.
            if (suitableCertificates.Count == 0) {

                if (!smartcardsManager.IsSmartcardReaderPresent)
                {
                    throw new NoSmartcardReadersException();
                }

                if (smartcardsManager.IsSmartcardPresent)
				{
                    throw new Exception("Could not find a health professional authentication certificate. Please check if an HPRO card is inserted.");
				}
                else
                {
                    throw new SmartCardNotPresentException("Health professional smart card not found.");
                }

			}

			if (suitableCertificates.Count > 1)
			{
				throw new Exception("More than one certificates matches to given criteria.");
			}
			else if (suitableCertificates.Count == 1)
			{
				X509Certificate2 certificate = suitableCertificates[0];

                DateTime now = DateTime.Now;
				if (now < certificate.NotBefore)
				{
					throw new Exception(string.Format("Health professional certificate is not yet valid. Valid from: {0:d. M. yyyy}", certificate.NotBefore));
				}
                if (now > certificate.NotAfter)
				{
					throw new Exception(string.Format("Health professional certificate has expired on {0:d. M. yyyy}. Please replace your HPRO card.",
                        certificate.NotAfter));
				}
				return certificate;
			}
			else
			{
				return null;
			}
		}
		

		/// <summary>
		/// Takes the first comma-separated part of the subject and keeps only its digits. For
		/// example, "CN=X 123, OU=..." gives "123".
		/// </summary>
		static public string GetHealthProfessionalId()
		{
            X509Certificate2 certificate = GetHealthProfessionalCertificate(
                CertificatePurpose.Authentication, CertificateStoreType.SmartCard);
            if (certificate == null) {
                return null;
            }

            string pattern = "[^0-9]";
            string id = Regex.Replace((certificate.Subject.Split(','))[0], pattern, "");

			return id;
		}


	}
}
