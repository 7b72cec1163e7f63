/*
 * Declares the certificate fields that scripts can read, which SKFHelper fills for each
 * certificate it exports.
 */
namespace SyteTro
{
    /// <summary>
    /// 证书信息（脚本可读取的属性）
    /// </summary>
    public interface ICertificateX
    {
        string Subject { get; set; }
        string ThumbprintSHA1 { get; set; }
        string ThumbprintMD5 { get; set; }
        string FriendlyName { get; set; }
        string Content { get; set; }
        string SerialNumber { get; set; }
        string Issuer { get; set; }
        string Version { get; set; }
        /// <summary>
        /// Whole Unix seconds computed from UTC, while the two SystemTime strings hold the same
        /// instants as local yyyy-MM-dd HH:mm:ss text.
        /// </summary>
        int NotBeforeTimestamp { get; set; }
        int NotAfterTimestamp { get; set; }
        string NotBeforeSystemTime { get; set; }
        string NotAfterSystemTime { get; set; }
        /// <summary>
        /// The RSA modulus bit length, or the curve field size for an elliptic-curve key.
        /// </summary>
        int Keybits { get; set; }
        /// <summary>
        /// 1 for a signing certificate and 2 for an encryption certificate, taken from the KeyUsage
        /// enum.
        /// </summary>
        int KeyUsage { get; set; }
        string Algorithm { get; set; }
        string CertType { get; set; }
        string DeviceSN { get; set; }
        string ContainerName { get; set; }
        string ProviderName { get; set; }
        string SKFPath { get; set; }
    }
}
