using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace eZdravieServer
{
    /// <summary>
    /// Stores and loads the server's HTTPS certificate in %LOCALAPPDATA%\Talvatix\ezdravie\cert.
    /// PFX password is protected with DPAPI (CurrentUser scope) so it stays
    /// tied to the current Windows user account.
    /// </summary>
    public static class CertificateStorage
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Per-user LocalApplicationData. Together with DPAPI CurrentUser, another Windows account
        /// sees neither the files nor a usable password.
        /// </summary>
        private static readonly string CertFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Talvatix", "ezdravie", "cert"
        );

        private static readonly string PfxPath = Path.Combine(CertFolder, "ezs-server.pfx");
        private static readonly string PasswordPath = Path.Combine(CertFolder, "pfx-password");
        private static readonly string CaCertPath = Path.Combine(CertFolder, "ca.crt");

        /// <summary>Returns true when both cert and password artefacts exist on disk.</summary>
        public static bool HasCertificate()
        {
            // Both files are required: a PFX without its password file counts as no certificate.
            return File.Exists(PfxPath) && File.Exists(PasswordPath);
        }

        /// <summary>Returns the full path to ezs-server.pfx.</summary>
        public static string GetCertificatePath()
        {
            return PfxPath;
        }

        /// <summary>
        /// Persists the PFX bytes and a DPAPI-encrypted password.
        /// Creates the directory tree if it does not already exist.
        /// </summary>
        public static void SavePfx(byte[] pfxData, string password)
        {
            Directory.CreateDirectory(CertFolder);
            // The PFX is written before the password and overwrites any existing file. A failure
            // between the two writes leaves a PFX that HasCertificate ignores.
            File.WriteAllBytes(PfxPath, pfxData);
            Logger.Info("Saved eZS server certificate to {0}", PfxPath);

            // No extra entropy, CurrentUser scope: only the same Windows user can decrypt. The
            // UTF-8 encoding must match the decoding in LoadPfxPassword.
            byte[] encryptedPassword = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(password),
                null,
                DataProtectionScope.CurrentUser
            );
            File.WriteAllBytes(PasswordPath, encryptedPassword);
            Logger.Debug("Saved DPAPI-protected PFX password");
        }

        /// <summary>Decrypts and returns the stored PFX password.</summary>
        public static string LoadPfxPassword()
        {
            // Gives a FileNotFoundException carrying the path. GetHttpsCertInfo turns any
            // exception from here into Unloadable.
            if (!File.Exists(PasswordPath))
            {
                throw new FileNotFoundException("PFX password file not found", PasswordPath);
            }

            byte[] encryptedPassword = File.ReadAllBytes(PasswordPath);
            // Throws CryptographicException when the data is corrupt or was protected by another
            // user.
            byte[] decryptedBytes = ProtectedData.Unprotect(
                encryptedPassword,
                null,
                DataProtectionScope.CurrentUser
            );
            return Encoding.UTF8.GetString(decryptedBytes);
        }

        // -------------------------------------------------------------------------
        // Certificate validation
        // -------------------------------------------------------------------------

        /// <summary>
        /// Validates a loaded <see cref="X509Certificate2"/> and returns a structured
        /// result with any discovered issues.
        /// </summary>
        public static CertificateValidationResult ValidateCertificate(X509Certificate2 certificate)
        {
            // certificate must not be null.
            var result = new CertificateValidationResult
            {
                NotAfter = certificate.NotAfter
            };

            // Extract SAN DNS names from the SubjectAlternativeName (2.5.29.17) extension.
            foreach (X509Extension ext in certificate.Extensions)
            {
                // Only the SAN extension is read, and only its DNS names. IP-address entries are
                // ignored.
                if (ext.Oid.Value == "2.5.29.17")
                {
                    // Parsed with a lightweight ASN.1 reader.
                    ParseSanDnsNames(ext.RawData, result.CertificateHostnames);
                }
            }

            // Check 1 — expiry
            DateTime now = DateTime.Now;
            // Compared in local time. An expired certificate gets the "expired" warning; one
            // expiring within 30 days, e.g. in 20 days, gets "expires soon".
            if (certificate.NotAfter <= now)
            {
                result.Warnings.Add(
                    $"Certificate has expired (NotAfter: {certificate.NotAfter:yyyy-MM-dd})"
                );
            }
            else if (certificate.NotAfter <= now.AddDays(30))
            {
                result.Warnings.Add(
                    $"Certificate expires soon (NotAfter: {certificate.NotAfter:yyyy-MM-dd})"
                );
            }

            // Check 2 — hostname mismatch
            string expectedHostname = Environment.MachineName + ".local";
            // With no DNS names in the SAN, or a failed parse, the hostname check is skipped. On a
            // PC named "RECEPCIA" the expected name is "RECEPCIA.local", compared
            // case-insensitively.
            if (result.CertificateHostnames.Count > 0 &&
                !result.CertificateHostnames.Any(h => string.Equals(h, expectedHostname, StringComparison.OrdinalIgnoreCase)))
            {
                result.Warnings.Add(
                    $"Certificate SAN does not contain current hostname '{expectedHostname}' " +
                    $"(has: {string.Join(", ", result.CertificateHostnames)}). " +
                    $"PC may have been renamed since certificate was issued."
                );
            }

            return result;
        }

        /// <summary>
        /// Inspects the stored PFX certificate and returns its usability status.
        /// </summary>
        public static HttpsCertInfo GetHttpsCertInfo()
        {
            // Status order: missing files give NoServers or NoCert, depending on whether MD is
            // connected. Load errors give Unloadable, then expiry gives Expired, then any warning
            // gives Degraded, otherwise Ready.
            if (!HasCertificate())
            {
                // Without a logged-in Talvatix server HTTPS is off on purpose (the cert comes with pairing).
                if (!TalvatixMdAuthManager.Instance.IsConnected)
                {
                    return new HttpsCertInfo
                    {
                        Status = HttpsCertStatus.NoServers,
                        Detail = "Žiadny Talvatix server nie je prihlásený."
                    };
                }
                return new HttpsCertInfo
                {
                    Status = HttpsCertStatus.NoCert,
                    Detail = "Certifikát nie je k dispozícii."
                };
            }

            X509Certificate2 cert;
            try
            {
                // Any failure here gives Unloadable with the exception message: missing password
                // file, DPAPI failure, wrong password or corrupt PFX.
                string password = LoadPfxPassword();
                cert = new X509Certificate2(GetCertificatePath(), password);
            }
            catch (Exception ex)
            {
                return new HttpsCertInfo
                {
                    Status = HttpsCertStatus.Unloadable,
                    Detail = "Certifikát sa nedá načítať: " + ex.Message
                };
            }

            // Check expiry first — expired cert is a hard blocker
            if (cert.NotAfter <= DateTime.Now)
            {
                // Expired still carries the loaded certificate, so the caller owns it and must
                // dispose it.
                return new HttpsCertInfo
                {
                    Status = HttpsCertStatus.Expired,
                    Certificate = cert,
                    Detail = $"Certifikát expiroval {cert.NotAfter:yyyy-MM-dd}."
                };
            }

            // The remaining warnings (near expiry, hostname mismatch) only downgrade to Degraded,
            // which IsServable still accepts.
            var validation = ValidateCertificate(cert);
            if (validation.Warnings.Count > 0)
            {
                // Certificate loads and server can serve, but there are non-fatal warnings
                return new HttpsCertInfo
                {
                    Status = HttpsCertStatus.Degraded,
                    Certificate = cert,
                    Detail = string.Join("; ", validation.Warnings)
                };
            }

            return new HttpsCertInfo
            {
                Status = HttpsCertStatus.Ready,
                Certificate = cert,
                Detail = $"OK (platný do {cert.NotAfter:yyyy-MM-dd})."
            };
        }

        /// <summary>
        /// Parses DNS names from the raw SAN extension bytes using a minimal ASN.1 reader.
        /// SAN is a SEQUENCE of GeneralName entries; dNSName entries have tag 0x82.
        /// </summary>
        private static void ParseSanDnsNames(byte[] rawData, List<string> dnsNames)
        {
            // Malformed data is caught and logged. Names already added stay in the list.
            try
            {
                int pos = 0;

                // Outer SEQUENCE (tag 0x30)
                if (rawData.Length < 2 || rawData[pos] != 0x30) return;
                pos++;
                int outerLen = ReadDerLength(rawData, ref pos);
                // End of the SEQUENCE content as declared by its length.
                int outerEnd = pos + outerLen;

                // Bounded by both the declared length and the array, so an oversized declared
                // length stops at the end of the data.
                while (pos < outerEnd && pos < rawData.Length)
                {
                    // Each GeneralName is read as tag-length-value. Every tag except 0x82 is
                    // skipped by its length, including constructed entries.
                    byte tag = rawData[pos++];
                    int len = ReadDerLength(rawData, ref pos);

                    if (tag == 0x82) // IA5String (dNSName)
                    {
                        // Example: 82 0A followed by "pc01.local" yields "pc01.local". A length
                        // running past the array throws, and the catch below handles it.
                        string name = Encoding.ASCII.GetString(rawData, pos, len);
                        dnsNames.Add(name);
                    }

                    pos += len;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to parse SAN extension from raw ASN.1 bytes");
            }
        }

        /// <summary>Reads a DER length field and advances <paramref name="pos"/>.</summary>
        private static int ReadDerLength(byte[] data, ref int pos)
        {
            // Returns 0 at the end of the data. The caller's loop then stops on pos reaching the
            // array length.
            if (pos >= data.Length) return 0;
            int first = data[pos++];
            if (first < 0x80)
            {
                // Single byte below 0x80: 0x0A means 10.
                return first; // short form
            }
            // long form — low 7 bits give the number of following length octets
            int numBytes = first & 0x7F;
            int length = 0;
            for (int i = 0; i < numBytes && pos < data.Length; i++)
            {
                // Big-endian: 82 01 2C means 2 length bytes, 0x012C = 300.
                length = (length << 8) | data[pos++];
            }
            return length;
        }

        /// <summary>
        /// Persists the CA certificate PEM bytes alongside the server certificate.
        /// </summary>
        public static void SaveCaCert(string pemData)
        {
            Directory.CreateDirectory(CertFolder);
            // Overwrites any existing CA file.
            File.WriteAllText(CaCertPath, pemData);
            Logger.Info("Saved CA certificate to {0}", CaCertPath);
        }

        /// <summary>
        /// Deletes all cert artefacts (server PFX, password, CA) from <see cref="CertFolder"/>.
        /// </summary>
        public static void DeleteAll()
        {
            // Each delete is independent and only logs on failure, so the remaining files are
            // still attempted. Removing the PFX alone already makes HasCertificate false.
            TryDelete(PfxPath);
            TryDelete(PasswordPath);
            TryDelete(CaCertPath);
        }

        /// <summary>
        /// A missing file is not an error.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    Logger.Info("Deleted cert artefact: {0}", path);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to delete cert artefact: {0}", path);
            }
        }
    }

    /// <summary>Result of server cert validation.</summary>
    public class CertificateValidationResult
    {
        public System.DateTime NotAfter { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        
        public List<string> CertificateHostnames { get; set; } = new List<string>();
        
        /// <summary>True when no warnings were found.</summary>
        public bool IsValid => Warnings.Count == 0;
    }
}
