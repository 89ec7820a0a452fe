using System;
using System.Security.Cryptography.X509Certificates;

namespace eZdravieServer
{
    /// <summary>
    /// Represents the HTTPS certificate's usability status as reported by
    /// <see cref="CertificateStorage.GetHttpsCertInfo"/>.
    /// </summary>
    public enum HttpsCertStatus
    {
        /// <summary>Certificate is valid and all integrity checks passed.</summary>
        Ready,
        /// <summary>Certificate loads and server can serve HTTPS, but warnings exist (e.g. expires soon).</summary>
        Degraded,
        /// <summary>No PFX file is stored yet.</summary>
        NoCert,
        /// <summary>PFX exists but the certificate has expired.</summary>
        Expired,
        /// <summary>PFX exists but cannot be loaded (wrong password, file corrupted, etc.).</summary>
        Unloadable,
        /// <summary>Certificate is fine, but the HTTPS listener did not bind.</summary>
        ListenerBindFailed,
        /// <summary>No Talvatix server is logged in and no certificate is stored: HTTPS is intentionally off.</summary>
        NoServers
    }

    /// <summary>
    /// Snapshot of the HTTPS certificate's state at a point in time.
    /// Constructed by <see cref="CertificateStorage.GetHttpsCertInfo"/>.
    /// </summary>
    public class HttpsCertInfo : IDisposable
    {
        /// <summary>Overall certificate status.</summary>
        public HttpsCertStatus Status { get; set; }

        /// <summary>
        /// The loaded certificate; <c>null</c> for <see cref="HttpsCertStatus.NoCert"/>
        /// and <see cref="HttpsCertStatus.Unloadable"/>.
        /// Caller is responsible for disposing this certificate.
        /// </summary>
        public X509Certificate2 Certificate { get; set; }

        /// <summary>
        /// Human-readable description of the status.
        /// </summary>
        public string Detail { get; set; }

        /// <summary>
        /// True when the server can bind and serve HTTPS without issue.
        /// <see cref="HttpsCertStatus.Degraded"/> is still considered servable
        /// (e.g. expires in 25 days — warn but don't block).
        /// </summary>
        public bool IsServable => Status == HttpsCertStatus.Ready || Status == HttpsCertStatus.Degraded;

        /// <summary>
        /// Disposing this info also disposes Certificate. Don't dispose it while a listener is
        /// still using that certificate.
        /// </summary>
        public void Dispose()
        {
            // Null-conditional because NoCert, Unloadable, NoServers and ListenerBindFailed
            // instances are built without a certificate. Expired, Degraded and Ready carry one.
            Certificate?.Dispose();
        }
    }
}
