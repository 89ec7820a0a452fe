using BspConsulting.Security.SmartCards;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace CertificatesDll
{
    public static class CertificatesHelper
    {
        /// <summary>
        /// Certificates returned here belong to the caller. Every other certificate loaded from the
        /// store is disposed before return. The subject pattern is matched case-insensitively.
        /// </summary>
        public static X509Certificate2Collection FindSuitableCertificate(string certificateSubjectPattern, 
            CertificatePurpose certificatePurpose, CertificateStoreType storeType)
        {
            X509Certificate2[] allCertificates = null;
			switch(storeType)
			{
                case CertificateStoreType.UserStore:
                    allCertificates = GetCertificateFromStore();
					break;
				case CertificateStoreType.SmartCard:
                    allCertificates = GetCertificatesFromSmartcards();
					break;
				default:
					break;
			}

			X509Certificate2Collection suitableCertificates = new X509Certificate2Collection();

			// Each purpose maps to the extended key usage OID that a certificate must list.
			string certificatePurposeOid = string.Empty;
			switch (certificatePurpose)
			{
				case CertificatePurpose.Authentication:	
					certificatePurposeOid = "1.3.6.1.5.5.7.3.2";
					break;
				case CertificatePurpose.Signing:
					certificatePurposeOid = "1.3.6.1.4.1.311.10.3.12";
					break;
				case CertificatePurpose.Encryption:
					certificatePurposeOid = "1.3.6.1.4.1.311.10.3.4";
					break;
			}

			try
			{
				foreach (X509Certificate2 currentCertificate in allCertificates)
				{
					if (Regex.IsMatch(currentCertificate.Subject, certificateSubjectPattern, RegexOptions.IgnoreCase))
					{
						X509KeyUsageExtension keyUsage = null;
						X509EnhancedKeyUsageExtension enhancedKeyUsage = null;

						//extension containing attributes of KeyUsage and ExtendedKeyUsage
						X509ExtensionEnumerator enumerator = currentCertificate.Extensions.GetEnumerator();
						// If a certificate carries the same extension type more than once, the
						// last one wins.
						while(enumerator.MoveNext())
						{
							X509Extension currentExtension = enumerator.Current;
							if (currentExtension is X509KeyUsageExtension)
							{
								keyUsage = currentExtension as X509KeyUsageExtension;
							}
							else if (currentExtension is X509EnhancedKeyUsageExtension)
							{
								enhancedKeyUsage = currentExtension as X509EnhancedKeyUsageExtension;
							}
						}

                        // A certificate lacking either the key usage or the enhanced key usage
                        // extension is never selected.
                        if (keyUsage != null && enhancedKeyUsage != null)
                        {
                            // The key usage must allow DigitalSignature or KeyEncipherment. Then
                            // the enhanced key usage must contain the purpose OID.
                            if ((keyUsage.KeyUsages & X509KeyUsageFlags.DigitalSignature) == X509KeyUsageFlags.DigitalSignature ||
                           (keyUsage.KeyUsages & X509KeyUsageFlags.KeyEncipherment) == X509KeyUsageFlags.KeyEncipherment)
                            {
                                OidEnumerator enhancedKeyUsageEnumerator = enhancedKeyUsage.EnhancedKeyUsages.GetEnumerator();
                                while (enhancedKeyUsageEnumerator.MoveNext())
                                {
                                    if (enhancedKeyUsageEnumerator.Current.Value == certificatePurposeOid)
                                    {
                                        suitableCertificates.Add(currentCertificate);
                                        break;
                                    }
                                }
                            }
                        }
						
					}
				}
			}
			catch
			{
				throw;
			}

            // Certificates that were not selected are disposed here. Reference equality is used
            // because the result holds the same instances.
            if (allCertificates != null)
            {
                foreach (X509Certificate2 certificate in allCertificates)
                {
                    bool isMatch = false;

                    foreach (X509Certificate2 tmpCertificate in suitableCertificates)
                    {
                        if (object.ReferenceEquals(tmpCertificate, certificate))
                        {
                            isMatch = true;
                            break;
                        }
                    }

                    if (!isMatch)
                    {
                        certificate.Dispose();
                    }
                }
            }

            return suitableCertificates;
		}

        /// <summary>
        /// The store's certificates are copied into an array so the store can be closed before they
        /// are used.
        /// </summary>
        private static X509Certificate2[] GetCertificateFromStore()
        {
            X509Certificate2[] suitableCertificates = null;

            X509Store store = null;
			try
			{
                store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
				store.Open(OpenFlags.ReadOnly);
				suitableCertificates = new X509Certificate2[store.Certificates.Count];
				store.Certificates.CopyTo(suitableCertificates, 0);
			}
            catch (Exception e)
			{
				// The original exception is kept as the inner exception.
				throw new Exception(string.Format("Unable to open user certificate store. {0}", e.Message), e);
			}
			finally
			{
				if (store != null)
				{
					store.Close();
				}
			}

            return suitableCertificates;
        }

        /// <summary>
        /// Returns an empty array when no card is present. Readers without a card, and cards that
        /// are not introduced, add nothing.
        /// </summary>
        public static X509Certificate2[] GetCertificatesFromSmartcards()
        {
            SmartCardManager smartCardManager = SmartCardManager.GetManager();
            if (!smartCardManager.IsSmartcardPresent)
            {
                return new X509Certificate2[0];
            }

            List<X509Certificate2> suitableCertificates = new List<X509Certificate2>();

            string[] availableReaders = smartCardManager.GetAvailableReaders();
            foreach (string card in availableReaders)
            { 
                if (smartCardManager.CheckIfCardPresent(card))
                {
                    using (SmartCard smartcard = smartCardManager.GetCard(card))
                    {
                        if (smartcard != null && smartcard.IsIntroduced)
                        {
                            suitableCertificates.AddRange(smartcard.GetAvailableCertificates());
                        }
                    }
                }
            }
            
            return suitableCertificates.ToArray();
        }

        /// <summary>
        /// Throws if more than one certificate matches, or if the single match is outside its
        /// validity window. Returns null when none match.
        /// </summary>
        public static X509Certificate2 GetPatientCertificate(CertificatePurpose purpose, CertificateStoreType storeType)
		{
			X509Certificate2Collection suitableCertificates = FindSuitableCertificate("^.*OU=Patient,\\sO=NCZI,\\sC=SK$", purpose, storeType);

			if (suitableCertificates.Count > 1)
			{
				throw new Exception("More than one certificates matches to given criteria.");
			}
			else if (suitableCertificates.Count == 1)
			{
				X509Certificate2 requestSigningCertificate = suitableCertificates[0];

                // NotBefore and NotAfter are in local time, so they are compared against local
                // Now.
                DateTime now = DateTime.Now;
				if (now < requestSigningCertificate.NotBefore)
				{
					throw new Exception(string.Format("Patient certificate is not yet valid. Valid from: {0:d. M. yyyy}", requestSigningCertificate.NotBefore));
				}
                if (now > requestSigningCertificate.NotAfter)
				{
					throw new Exception(string.Format("Patient certificate has expired on {0:d. M. yyyy}.", requestSigningCertificate.NotAfter));
				}
                return requestSigningCertificate;
			}
			else
			{
				return null;
			}
		}
    }
}
