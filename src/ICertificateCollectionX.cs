/*
 * Declares a certificate list for a key, with loading, counting, indexed access, two write-only
 * settings and two selection calls.
 */
namespace SyteTro
{
    /// <summary>
    /// USB Key 证书集合
    /// </summary>
    public interface ICertificateCollectionX
    {
        CertificateX GetAt(int pos);
        int Load();
        int Size { get; }
        string ProviderModuleName { set; }
        int CF_KeyUsage { set; }
        CertificateX SelectCertificateDialog();
        CertificateX SelectEncCertificate();
    }
}
