namespace SyteTro.Pdf.ca.crypto.lib
{
    /// <summary>
    /// 密钥用途
    /// </summary>
    public enum KeyUsage
    {
        /// <summary>
        /// 签名
        /// </summary>
        Key_Signature = 1,
        /// <summary>
        /// 加密
        /// </summary>
        Key_Encipherment = 2
    }
}
