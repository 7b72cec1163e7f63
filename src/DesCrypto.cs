/*
 * Provides Triple DES helpers that turn text keys into key bytes with UTF-8, use PKCS7 padding
 * unless the caller picks another mode, and apply the IV only in CBC mode. Every method catches
 * any exception, logs it through LogHelper.ShowMsg, and returns an empty string or null instead of
 * throwing.
 */
using System;
using System.Security.Cryptography;

namespace SyteTro
{
    public class DesCrypto
    {
        /// <summary>
        /// 采用 2Key 的 3Des 加密
        /// </summary>
        /// <param name="aStrString">需加密的文本</param>
        /// <param name="aStrKey">3Des 密钥</param>
        /// <returns>返回加密后的字符串</returns>
        public static string Encrypt3Des(string aStrString, string aStrKey, CipherMode mode = CipherMode.ECB, string iv = "12345678")
        {
            try
            {
                TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider
                {
                    Key = System.Text.Encoding.UTF8.GetBytes(aStrKey),
                    Padding = PaddingMode.PKCS7,
                    Mode = mode
                };
                // ECB uses no IV, so iv is read only for CBC, where its UTF-8 bytes must be 8
                // long; the default value gives exactly 8.
                if (mode == CipherMode.CBC)
                {
                    DES.IV = System.Text.Encoding.UTF8.GetBytes(iv);
                }

                ICryptoTransform DESEncrypt = DES.CreateEncryptor();
                byte[] Buffer = System.Text.Encoding.UTF8.GetBytes(aStrString);
                return Convert.ToBase64String(DESEncrypt.TransformFinalBlock(Buffer, 0, Buffer.Length));
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("Encrypt3Des:" + ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// 采用 2Key 的 3Des 解密
        /// </summary>
        /// <param name="aStrString">需解密的文本</param>
        /// <param name="aStrKey">3Des 密钥</param>
        /// <returns>返回解密后的字符串</returns>
        public static string Decrypt3Des(string aStrString, string aStrKey, CipherMode mode = CipherMode.ECB, string iv = "12345678")
        {
            try
            {
                TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider
                {
                    Key = System.Text.Encoding.UTF8.GetBytes(aStrKey),
                    Mode = mode,
                    Padding = PaddingMode.PKCS7
                };
                if (mode == CipherMode.CBC)
                {
                    DES.IV = System.Text.Encoding.UTF8.GetBytes(iv);
                }
                ICryptoTransform DESDecrypt = DES.CreateDecryptor();
                string result = "";
                byte[] Buffer = Convert.FromBase64String(aStrString);
                result = System.Text.Encoding.UTF8.GetString(DESDecrypt.TransformFinalBlock(Buffer, 0, Buffer.Length));
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("Decrypt3Des:" + ex);
                return string.Empty;
            }
        }


        /// <summary>
        /// 采用 2Key 的 3Des 解密
        /// </summary>
        /// <param name="aStrString">需解密的文本</param>
        /// <param name="aStrKey">3Des 密钥</param>
        /// <returns>返回解密后的字符串</returns>
        public static byte[] Decrypt3Des(byte[] buffer, string aStrKey, CipherMode mode = CipherMode.ECB, string iv = "12345678")
        {
            try
            {
                TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider
                {
                    Key = System.Text.Encoding.UTF8.GetBytes(aStrKey),
                    Mode = mode,
                    Padding = PaddingMode.PKCS7
                };
                if (mode == CipherMode.CBC)
                {
                    DES.IV = System.Text.Encoding.UTF8.GetBytes(iv);
                }
                ICryptoTransform DESDecrypt = DES.CreateDecryptor();
                byte[] result = DESDecrypt.TransformFinalBlock(buffer, 0, buffer.Length);
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("Decrypt3Des:" + ex);
                return null;
            }
        }

        /// <summary>
        /// Takes the key as raw bytes and defaults to no padding. The buffer length must then be a
        /// multiple of the 8-byte block size, and the result keeps any padding bytes the sender
        /// added. A 20-byte buffer, for instance, makes TransformFinalBlock throw, and the method
        /// returns null.
        /// </summary>
        public static byte[] Decrypt3Des(byte[] buffer, byte[] key, CipherMode mode = CipherMode.ECB, string iv = "12345678", PaddingMode padding = PaddingMode.None)
        {
            try
            {
                TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider
                {
                    Key = key,
                    Mode = mode,
                    Padding = padding
                };
                if (mode == CipherMode.CBC)
                {
                    DES.IV = System.Text.Encoding.UTF8.GetBytes(iv);
                }
                ICryptoTransform DESDecrypt = DES.CreateDecryptor();
                byte[] result = DESDecrypt.TransformFinalBlock(buffer, 0, buffer.Length);
                return result;
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("Decrypt3Des:" + ex);
                return null;
            }
        }
    }
}
