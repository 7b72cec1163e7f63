/*
 * Wraps a native certificate and encryption library whose path is passed into each call. Every
 * method opens a NotHostingDLLHandler over that path in a using block and looks up a Cdecl export
 * by name as a delegate. It then calls the export and, for text results, decodes a fixed-size byte
 * buffer with Encoding.Default and strips all NUL characters. The handler is stored in one shared
 * instance field, reassigned on every call and disposed when the using block ends. Where two
 * exports are called in sequence, they run on the same handler.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace SyteTro
{
    public class CAToolHelper
    {
        #region dll方法定义


        /// <summary>
        /// The return value is marshalled from a BSTR straight into a managed string, so no
        /// caller-supplied buffer is needed.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        internal delegate string JSZY_GetKeySN();

        /// <summary>
        /// Takes only the certificate type; GGZY_ParseCert calls it on the same handler just before
        /// JSZY_ParseCert.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void GGZY_SetCertType(int nCertType/*证书类型*/);

        /// <summary>
        /// nType picks what is written into pData (codes 0 to 7 below). The caller must supply a
        /// buffer large enough, because the export receives no length.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool JSZY_ParseCert(string sCert/*证书路径*/,
            int nType,
        //typeAllData=0,//成功了，输出证书包括名，用户名，序列号信息。
        //typeSubject=1,//成功了，输出证书中subject中的信息。
        //typeSerialNumber=2,//成功了,输出证书序列号字符串
        //typeUserName=3,//成功了,输出证书主题中的CN字段信息。
        //typeCertName=4,//成功了,输出证书中于证书持有者相关的信息
        //typeUserInfo=5,//成功了,输出一串字符串:证书id+用户名+序列号。
        //typeChainData=6,//验证成功，输出证书链基本信息。
        //typeCertChain=7,//成功了,输出证书链。
            byte[] pData/*接收缓冲区*/);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool JSZY_EncryptFile(string sSrcFileName/*待加密文件*/, string sDstFileName/*加密后存储文件*/);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool JSZY_DecryptFile(string sSrcFileName/*待解密文件*/, string sDstFileName/*解密后存储文件*/);

        //字符串的加密解密 2022-7-18
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool JSZY_EncryptSessionKey(string sData/*原文*/, string sCert/*证书路径,默认"" 收发双方都无证书加密文件：使用MEMORY的会话密钥 加密*/, byte[] pData/*加密后base64字符串存储缓冲区*/);

        /// <summary>
        /// The decrypted key is written into the caller's buffer, which must be at least 2000
        /// bytes; GGZY_DecryptStr passes 5000.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool JSZY_DecryptSessionKey(string sEncryptkey/*会话密钥加密的base64字符串*/, byte[] sDecryptKey/*会话密钥解密的原文key*/); /*sDecryptKey缓冲区至少2000字节*/

        /// <summary>
        /// Fills two caller buffers from one call; GGZY_PKCS1 decodes pCert into the signing
        /// certificate and pData into the signature.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool JSZY_PKCS1(string sData/*原文数据*/, byte[] pCert/*padding为pkcs5的摘要签名数据*/, byte[] pData);

        /// <summary>
        /// The GXCA exports below return a 4-byte Win32 BOOL, which MarshalAs(Bool) turns into a
        /// bool.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal delegate bool GXCA_InitKey();

        /// <summary>
        /// The card handle comes back through the out parameter and is what GetKeyParam and
        /// DisConnectKey take as hCard.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal delegate bool GXCA_ConnectKey(out IntPtr hCard);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal delegate bool GXCA_DisConnectKey(IntPtr hCard);

        /// <summary>
        /// dwParamType selects which key parameter is copied into pbKeyParam.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal delegate bool GXCA_GetKeyParam(IntPtr hCard, uint dwParamType, byte[] pbKeyParam);

        //获取版本号 2022-3-2
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal delegate bool JSZY_IsNeedUpdateAssitant(byte[] sVersion);

        /// <summary>
        /// Writes into the caller's buffer, which must be at least 1000 bytes; it only makes sense
        /// after a session-key file encryption on the same handler.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void JSZY_GetSessionKey(byte[] sSessionKey/*输出sessionKey缓冲区至少1000字节*/);
        //文件加密(证书)返回文件内对称加密信息
        //	返回文件内对称加密信息
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool JSZY_EncryptFileBySessionKey(string sSrcFileName/*待加密文件*/,
            string sDstFileName/*加密后存储文件*/
            );
        //2022-7-27
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool JSZY_EncryptFileByJTT(string sSrcFileName/*待加密文件*/,
            string sDstFileName/*加密后存储文件*/
            );

        /// <summary>
        /// Decryption needs the session-key string produced when the file was encrypted.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool JSZY_DecryptFileByJTT(string sSrcFileName/*待解密文件*/,
            string sDstFileName/*解密后存储文件*/,
            string sSessionKey/*文件加密后返回 待加密文件内对称加密信息sessionKey*/);


        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool JSZY_EncryptFileByTbrDevCert(string sSrcFileName/*待加密文件*/,
            string sDstFileName/*加密后存储文件*/,
            string sCert/*签章证书*/
            );

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool JSZY_DecryptFileByTbrCert(string sSrcFileName/*待解密文件*/,
            string sDstFileName/*解密后存储文件*/
            );

        /// <summary>
        /// Takes the key as a string next to the source and destination paths.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate bool JSZY_SymmetricDecryptFile(string sSrcFileName/*待解密文件*/,
            string sDstFileName/*解密后存储文件*/,
            string sKey
            );
        #endregion
        /// <summary>
        /// Overwritten by every method below and disposed at the end of each using block, so it
        /// does not hold an open handler between calls.
        /// </summary>
        private NotHostingDLLHandler notHostdll;

        /// <summary>
        /// Key的SN
        /// </summary>
        /// <returns></returns>
        internal string GGZY_GetKeySN(string dllPath)
        {
            // Returns "" if the native call yields no text.
            string rlt = "";
            LogHelper.ShowMsg("dll:" + dllPath);
            using (notHostdll = new NotHostingDLLHandler(dllPath))
            {
                JSZY_GetKeySN getKeySN = notHostdll.Invoke("JSZY_GetKeySN", typeof(JSZY_GetKeySN)) as JSZY_GetKeySN;
                rlt = getKeySN();
            }
            return rlt;
        }

        internal string GGZY_ParseCert(int nCertType, string sCert, int nType, string dllPath)
        {
            string rlt = "";
            using (notHostdll = new NotHostingDLLHandler(dllPath))
            {
                GGZY_SetCertType setCertType = notHostdll.Invoke("GGZY_SetCertType", typeof(GGZY_SetCertType)) as GGZY_SetCertType;
                setCertType(nCertType);
                // 5000 bytes is a fixed upper bound; type 7 returns a certificate chain of varying
                // length.
                var data = new byte[5000];//7 返回的包含证书的链 长度不定
                JSZY_ParseCert parseCert = notHostdll.Invoke("JSZY_ParseCert", typeof(JSZY_ParseCert)) as JSZY_ParseCert;
                bool b = parseCert(sCert, nType, data);
                // Only decoded on success. Encoding.Default is the system ANSI code page, and
                // Replace drops every NUL, so "CN=A\0\0..." becomes "CN=A", and any embedded NULs
                // vanish too.
                if (b)
                    rlt = Encoding.Default.GetString(data).Replace("\0", "");
            }
            return rlt;
        }


        //3.2.1.27.  文件加密 就是使用接收方的证书加密文件吧 2022-9-1
        public bool GGZY_EncryptFile(string sSrcFileName, string sDstFileName, string dllPath)
        {
            /*待加密文件*/
            /*加密后存储文件*/
            bool bRslt = false;
            // Uses the same open-call-dispose pattern as the other methods; the result is the
            // native bool as returned.
            using (notHostdll = new NotHostingDLLHandler(dllPath))
            {
                JSZY_EncryptFile encryptFile = notHostdll.Invoke("JSZY_EncryptFile", typeof(JSZY_EncryptFile)) as JSZY_EncryptFile;
                bRslt = encryptFile(sSrcFileName, sDstFileName);
            }
            return bRslt;
        }

        internal bool GGZY_DecryptFile(string sSrcFileName, string sDstFileName, string dllPath)
        {
            /*待解密文件*/
            /*解密后存储文件*/
            bool bRslt = false;
            using (notHostdll = new NotHostingDLLHandler(dllPath))
            {
                JSZY_DecryptFile decryptFile = notHostdll.Invoke("JSZY_DecryptFile", typeof(JSZY_DecryptFile)) as JSZY_DecryptFile;
                bRslt = decryptFile(sSrcFileName, sDstFileName);
            }
            return bRslt;
        }

        /// <summary>
        /// Passes an empty certificate path, which per the delegate's note selects the in-memory
        /// session key. Otherwise it is the same export GGZY_EncryptSessionKey calls with a real
        /// certificate.
        /// </summary>
        internal string GGZY_EncryptStr(string sData, string dllPath)
        {
            string rlt = "";
            using (notHostdll = new NotHostingDLLHandler(dllPath))
            {
                var pData = new byte[5000];
                JSZY_EncryptSessionKey encryptSessionKey = notHostdll.Invoke("JSZY_EncryptSessionKey", typeof(JSZY_EncryptSessionKey)) as JSZY_EncryptSessionKey;
                bool bret = encryptSessionKey(sData, "", pData);
                if (bret)
                    rlt = Encoding.Default.GetString(pData).Replace("\0", "");
            }
            return rlt;
        }

        /// <summary>
        /// The only method here that catches exceptions. A failure to load or call the export is
        /// logged and "" is returned, not thrown.
        /// </summary>
        internal string GGZY_DecryptStr(string sData, string dllPath)
        {
            string rlt = "";
            try
            {
                using (notHostdll = new NotHostingDLLHandler(dllPath))
                {
                    var pData = new byte[5000];
                    JSZY_DecryptSessionKey decryptSessionKey = notHostdll.Invoke("JSZY_DecryptSessionKey", typeof(JSZY_DecryptSessionKey)) as JSZY_DecryptSessionKey;
                    bool bret = decryptSessionKey(sData, pData);
                    // Logs the raw success flag before decoding, so failed decryptions leave a
                    // trace even though they return "".
                    LogHelper.WriteMsg("jszy_DecryptSessionKey=" + bret);
                    if (bret)
                    {
                        rlt = Encoding.Default.GetString(pData).Replace("\0", "");
                    }


                }
            }
            catch (Exception e)
            {
                LogHelper.WriteMsg("jszy_DecryptSessionKey=" + e.ToString());
            }
            return rlt;
        }

        /// <summary>
        /// Both out values are assigned on every non-throwing path; on failure each is "".
        /// </summary>
        internal bool GGZY_PKCS1(string sData, string dllPath, out string signCert, out string signData)
        {
            bool rlt = false;
            using (notHostdll = new NotHostingDLLHandler(dllPath))
            {
                var pCert = new byte[5000];
                var pData = new byte[5000];
                JSZY_PKCS1 pkcs1 = notHostdll.Invoke("JSZY_PKCS1", typeof(JSZY_PKCS1)) as JSZY_PKCS1;
                rlt = pkcs1(sData, pCert, pData);
                if (rlt)
                {
                    signCert = Encoding.Default.GetString(pCert).Replace("\0", "");
                    signData = Encoding.Default.GetString(pData).Replace("\0", "");
                }
                else
                {
                    signCert = signData = "";
                }
            }
            return rlt;
        }


        /// <summary>
        /// Same native call as GGZY_EncryptStr, but with the caller's certificate path passed
        /// through.
        /// </summary>
        internal string GGZY_EncryptSessionKey(string sData, string sCert, string dllPath)
        {
            string rlt = "";
            using (notHostdll = new NotHostingDLLHandler(dllPath))
            {
                var pData = new byte[5000];
                JSZY_EncryptSessionKey encryptSessionKey = notHostdll.Invoke("JSZY_EncryptSessionKey", typeof(JSZY_EncryptSessionKey)) as JSZY_EncryptSessionKey;
                bool bret = encryptSessionKey(sData, sCert, pData);
                if (bret)
                    rlt = Encoding.Default.GetString(pData).Replace("\0", "");
            }
            return rlt;
        }


        /// <summary>
        /// Whatever the export writes must fit in 20 bytes. A false return, whatever the export
        /// means by it, makes this method return "" rather than the buffer contents.
        /// </summary>
        internal string GGZY_GetVersion(string dllPath)
        {
            string rlt = "";
            using (notHostdll = new NotHostingDLLHandler(dllPath))
            {
                // 20 bytes bounds the version text; at most 20 characters can come back after NULs
                // are stripped.
                var pData = new byte[20];
                JSZY_IsNeedUpdateAssitant isNeedUpdateAssitant = notHostdll.Invoke("JSZY_IsNeedUpdateAssitant", typeof(JSZY_IsNeedUpdateAssitant)) as JSZY_IsNeedUpdateAssitant;
                bool bret = isNeedUpdateAssitant(pData);
                if (bret)
                    rlt = Encoding.Default.GetString(pData).Replace("\0", "");
            }
            return rlt;
        }

        /// <summary>
        /// 文件加密(证书)返回文件内对称加密信息
        /// </summary>
        /// <param name="sSrcFileName"></param>
        /// <param name="sDstFileName"></param>
        /// <param name="dllPath"></param>
        /// <param name="sSessionKey"></param>
        /// <returns></returns>
        internal bool GGZY_EncryptFileBySessionKey(string sSrcFileName, string sDstFileName, string dllPath, out string sSessionKey)
        {
            /*待加密文件*/
            /*加密后存储文件*/
            bool bRslt = false;
            // Preset so that a failed encryption still leaves the out value as "".
            sSessionKey = "";
            using (notHostdll = new NotHostingDLLHandler(dllPath))
            {
                //返回文件内对称加密信息
                JSZY_EncryptFileBySessionKey encryptFileBySessionKey = notHostdll.Invoke("JSZY_EncryptFileBySessionKey", typeof(JSZY_EncryptFileBySessionKey)) as JSZY_EncryptFileBySessionKey;
                bRslt = encryptFileBySessionKey(sSrcFileName, sDstFileName);
                //返回文件内对称加密信息
                if (bRslt)
                {
                    var sKey = new byte[5000];

                    // Must run inside the same using block as the encryption, after it succeeds,
                    // so the key is read from the same handler that just encrypted.
                    JSZY_GetSessionKey getSessionKey = notHostdll.Invoke("JSZY_GetSessionKey", typeof(JSZY_GetSessionKey)) as JSZY_GetSessionKey;
                    getSessionKey(sKey);
                    sSessionKey = Encoding.Default.GetString(sKey).Replace("\0", "");
                }
            }
            return bRslt;
        }
        internal bool GGZY_EncryptFileByJTT(string sSrcFileName, string sDstFileName, string dllPath)
        {
            /*待加密文件*/
            /*加密后存储文件*/
            bool bRslt = false;
            using (notHostdll = new NotHostingDLLHandler(dllPath))
            {
                JSZY_EncryptFileByJTT encryptFileByJTT = notHostdll.Invoke("JSZY_EncryptFileByJTT", typeof(JSZY_EncryptFileByJTT)) as JSZY_EncryptFileByJTT;
                bRslt = encryptFileByJTT(sSrcFileName, sDstFileName);
            }
            return bRslt;
        }


        /// <summary>
        /// dllPath comes last here, while the session key sits third; the native export takes only
        /// source, destination and key.
        /// </summary>
        internal bool GGZY_DecryptFileByJTT(string sSrcFileName, string sDstFileName, string sSessionKey, string dllPath)
        {
            /*待解密文件*/
            /*解密后存储文件*/
            bool bRslt = false;
            using (notHostdll = new NotHostingDLLHandler(dllPath))
            {
                JSZY_DecryptFileByJTT decryptFileByJTT = notHostdll.Invoke("JSZY_DecryptFileByJTT", typeof(JSZY_DecryptFileByJTT)) as JSZY_DecryptFileByJTT;
                bRslt = decryptFileByJTT(sSrcFileName, sDstFileName, sSessionKey);
            }
            return bRslt;
        }

        /// <summary>
        /// sCert is passed unchanged to the export alongside the two file paths.
        /// </summary>
        internal bool GGZY_EncryptFileByTbrDevCert(string sSrcFileName, string sDstFileName, string sCert, string dllPath)
        {
            /*待加密文件*/
            /*加密后存储文件*/
            bool bRslt = false;
            using (notHostdll = new NotHostingDLLHandler(dllPath))
            {
                JSZY_EncryptFileByTbrDevCert encryptFileByTbrDevCert = notHostdll.Invoke("JSZY_EncryptFileByTbrDevCert", typeof(JSZY_EncryptFileByTbrDevCert)) as JSZY_EncryptFileByTbrDevCert;
                bRslt = encryptFileByTbrDevCert(sSrcFileName, sDstFileName, sCert);
            }
            return bRslt;
        }

        /// <summary>
        /// Takes no key or certificate argument, only the two file paths.
        /// </summary>
        internal bool GGZY_DecryptFileByTbrCert(string sSrcFileName, string sDstFileName, string dllPath)
        {
            /*待解密文件*/
            /*解密后存储文件*/
            bool bRslt = false;
            using (notHostdll = new NotHostingDLLHandler(dllPath))
            {
                JSZY_DecryptFileByTbrCert decryptFileByTbrCert = notHostdll.Invoke("JSZY_DecryptFileByTbrCert", typeof(JSZY_DecryptFileByTbrCert)) as JSZY_DecryptFileByTbrCert;
                bRslt = decryptFileByTbrCert(sSrcFileName, sDstFileName);
            }
            return bRslt;
        }

        /// <summary>
        /// sKey is forwarded as the third native argument; dllPath is used only to open the
        /// handler.
        /// </summary>
        internal bool GGZY_SymmetricDecryptFile(string sSrcFileName, string sDstFileName, string sKey, string dllPath)
        {
            /*待解密文件*/
            /*解密后存储文件*/
            bool bRslt = false;
            using (notHostdll = new NotHostingDLLHandler(dllPath))
            {
                JSZY_SymmetricDecryptFile symmetricDecryptFile = notHostdll.Invoke("JSZY_SymmetricDecryptFile", typeof(JSZY_SymmetricDecryptFile)) as JSZY_SymmetricDecryptFile;
                bRslt = symmetricDecryptFile(sSrcFileName, sDstFileName, sKey);
            }
            return bRslt;
        }
    }
}
