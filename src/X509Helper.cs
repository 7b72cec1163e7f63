/*
 * Extracts the public key of a Base64 certificate as Base64.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace SyteTro.Pdf.ca.crypto.lib
{
    public class X509Helper
    {
        /// <summary>
        /// 获取证书公钥
        /// </summary>
        /// <param name="sCert">base64编码的证书</param>
        /// <returns>base64编码的公钥，失败返回空</returns>
        public static string GetPublicKey(string sCert)
        {
            try
            {
                X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(sCert));
                // GetPublicKey returns the contents of the certificate's subject public key field,
                // without the algorithm identifier.
                return Convert.ToBase64String(cert.GetPublicKey());
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("GetPublicKey:", ex);
                // Bad Base64 or certificate bytes are logged and give an empty string instead of
                // an exception.
                return "";
            }
        }
    }
}
