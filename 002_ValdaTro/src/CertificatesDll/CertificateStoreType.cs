namespace CertificatesDll
{
    /// <summary>
    /// Odkiaľ <see cref="CertificatesHelper.FindSuitableCertificate"/> berie certifikáty.
    /// </summary>
    public enum CertificateStoreType
    {
        UserStore,
        SmartCard
    }
}
