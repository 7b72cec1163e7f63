/*
 * Exposes a COM class for a USB key. It reads a JSON config from the 32-bit system folder, loads
 * the key's certificates through the configured provider module, and picks the config entry whose
 * keywords match the first certificate. Encryption, decryption, signing and certificate parsing
 * then go to CAToolHelper with that entry's driver path. GetKeyCAEntity runs at the start of most
 * public methods, so each call rereads the config and the device. Fields carry the certificate
 * type, the last signature and the last session key between calls. A file-header reader returns an
 * encrypted file's stored key bytes as Base64.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using SyteTro.Pdf.ca.crypto.lib;
using System.IO;

namespace SyteTro
{
    [Guid("475866A1-4DB5-4F77-B76D-E8D402665FE8")]
    [ClassInterface(ClassInterfaceType.None)]
    public class GGZY_CrypyAPI : ActiveXControl, IGGZY_CrypyAPI
    {
        private InfoKeyModel keyEntity { get; set; } = new InfoKeyModel();
        private InfoRaModel cAEntity { get; set; } = new InfoRaModel();
        /// <summary>
        /// Config file in the 32-bit system folder; relative skfPath values are checked against
        /// this same folder.
        /// </summary>
        private string path = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) + "\\hrpdfca.json";

       

        /// <summary>
        /// Matching has two stages. An entry's non-empty raKeyword must occur in the certificate
        /// issuer. If the entry also has a userKeyword, that must occur in the subject. Both checks
        /// compare upper-cased text. Entries with an empty raKeyword are skipped, and an entry
        /// whose userKeyword does not match lets the loop move on to later entries. So two entries
        /// that share one issuer keyword but have different userKeyword values are told apart by
        /// the subject.
        /// </summary>
        private void GetKeyCAEntity()
        {
            cAEntity = null;
            keyEntity = USBHelper.GetKeyEntity(path);
            if (keyEntity == null) { return; }
            if (keyEntity.skfPath.IndexOf(":") > -1)
            {
                if (!File.Exists(keyEntity.skfPath)) return;
            }
            else
            {
                string sPath = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
                if (!File.Exists(sPath + "\\" + keyEntity.skfPath)) return;
            }
            ICertificateCollectionX lisCertificateX = new CertificateCollectionX();
            lisCertificateX.ProviderModuleName = keyEntity.skfPath;
            int ret = lisCertificateX.Load();
            // A zero from Load counts as failure and leaves cAEntity null.
            if (ret == 0) { return; }
            var sigCert = lisCertificateX.GetAt(0);//默认获取第一个签名密钥对
            cAEntity = null;
            foreach (var raItem in keyEntity.raList)
            {
                if (!string.IsNullOrEmpty(raItem.raKeyword))
                {
                    if (sigCert.Issuer.ToUpper().Contains(raItem.raKeyword.ToUpper()))
                    {
                        if (!string.IsNullOrEmpty(raItem.userKeyword))
                        {
                            if (sigCert.Subject.ToUpper().Contains(raItem.userKeyword.ToUpper()))
                            {
                                cAEntity = raItem;
                                break;
                            }
                        }
                        else
                        {
                            cAEntity = raItem;
                            break;
                        }
                    }
                }
            }
            // A matched entry with no caDriverPath falls back to the fixed library name that
            // GGZY_SymmetricDecryptFile also uses. The value is written into the entry object
            // itself, which keyEntity.raList also holds.
            if (cAEntity != null)
            {
                if (string.IsNullOrEmpty(cAEntity.caDriverPath))
                {
                    cAEntity.caDriverPath = "JSZY_CATool.dll";
                }
            }
        }

        
        private int NCertType = 1;
        /// <summary>
        /// Starts at -1, which GGZY_FormatError maps to its general call-failure text, and
        /// GGZY_GetLastError returns it as is.
        /// </summary>
        private int code = -1;
        /// <summary>
        /// Runs only the config and file checks, not CA matching. Returns the first certificate
        /// marked for key encipherment, with the SKF path attached, or null. The provider name is
        /// overwritten only when skfPath contains one of two fixed substrings; otherwise the name
        /// set by the certificate loader stays.
        /// </summary>
        public CertificateX SelectEncCertificate()//返回值用于CA管理平台初始化通标
        {
            cAEntity = null;
            keyEntity = USBHelper.GetKeyEntity(path);
            if (keyEntity == null) { return null; }
            if (keyEntity.skfPath.IndexOf(":") > -1)
            {
                if (!File.Exists(keyEntity.skfPath)) return null;
            }
            else
            {
                string sPath = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
                if (!File.Exists(sPath + "\\" + keyEntity.skfPath)) return null;
            }
            CertificateCollectionX lisCertificateX = new CertificateCollectionX();
            lisCertificateX.ProviderModuleName = keyEntity.skfPath;
            int ret = lisCertificateX.Load();
            if (ret == 0) { return null; }
            var cert = lisCertificateX.lisCertificateX.Where(u => u.KeyUsage == (int)KeyUsage.Key_Encipherment).FirstOrDefault();
            if (cert == null) { return null; }
            if (keyEntity.skfPath.IndexOf("SKF_APP.dll") > -1)
            {
                cert.ProviderName = "HSIC SKF CSP For HD Provider";
            }
            else if (keyEntity.skfPath.IndexOf("30686") > -1)
            {
                cert.ProviderName = "HaiTai Cryptographic Service Provider 30686";
            }
            cert.SKFPath = keyEntity.skfPath;
            return cert;
        }
        /// <summary>
        /// Counterpart of SelectEncCertificate for the first Key_Signature certificate; here the
        /// provider name always comes from the config's provider value.
        /// </summary>
        public CertificateX SelectSignCertificate()
        {
            cAEntity = null;
            keyEntity = USBHelper.GetKeyEntity(path);
            if (keyEntity == null) { return null; }
            if (keyEntity.skfPath.IndexOf(":") > -1)
            {
                if (!File.Exists(keyEntity.skfPath)) return null;
            }
            else
            {
                string sPath = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
                if (!File.Exists(sPath + "\\" + keyEntity.skfPath)) return null;
            }
            CertificateCollectionX lisCertificateX = new CertificateCollectionX();
            lisCertificateX.ProviderModuleName = keyEntity.skfPath;
            int ret = lisCertificateX.Load();
            if (ret == 0) { return null; }
            var cert = lisCertificateX.lisCertificateX.Where(u => u.KeyUsage == (int)KeyUsage.Key_Signature).FirstOrDefault();
            if (cert == null) { return null; }
            cert.ProviderName = keyEntity.provider;
            cert.SKFPath = keyEntity.skfPath;
            return cert;
        }
        /// <summary>
        /// 获取设备序列号
        /// </summary>
        /// <returns></returns>
        public string GGZY_GetKeySN()
        {
            GetKeyCAEntity();
            if (cAEntity == null) { return ""; }
            CAToolHelper CAToolHelper = new CAToolHelper();
            return CAToolHelper.GGZY_GetKeySN(cAEntity.caDriverPath);
        }
        /// <summary>
        /// 解析加密证书
        /// 0~127对应取证书中不同字段，0:发行商名字,1:证书版本,2:序列号,3:融合身份证号,4:基本加密证书,5:卡物理ID,6:有效期,7:公钥,8~127:扩展字段0对应8，扩展字段1对应9，依次类推
        /// </summary>
        /// <returns></returns>
        public string GGZY_ParseCert(string sCert, int nType)
        {
            GetKeyCAEntity();
            if (cAEntity == null) { return ""; }
            CAToolHelper CAToolHelper = new CAToolHelper();
            return CAToolHelper.GGZY_ParseCert(NCertType, sCert, nType, cAEntity.caDriverPath).Trim();
        }
        /// <summary>
        /// 设置证书类型
        /// 0：签名证书
        /// 1：加密证书
        /// </summary>
        /// <param name="nCertType"></param>
        public void GGZY_SetCertType(int nCertType)
        {
            NCertType = nCertType;
        }
        /// <summary>
        /// Has the same effect as GGZY_SetCertType; GGZY_GetPublicKey calls this one.
        /// </summary>
        public void GGZY_SerCertType(int nCertType)
        {
            NCertType = nCertType;
        }
        //传转加密证书
        public void GGZY_PutExchCert(string sCert)
        {

        }
        /// <summary>
        /// 加密文件
        /// </summary>
        /// <param name="sSrcFileName">源文件</param>
        /// <param name="sDstFileName">加密后的文件</param>
        /// <returns></returns>
        public bool GGZY_EncryptFile(string sSrcFileName, string sDstFileName)
        {
            GetKeyCAEntity();
            if (cAEntity == null) { return false; }
            CAToolHelper CAToolHelper = new CAToolHelper();
            return CAToolHelper.GGZY_EncryptFile(sSrcFileName, sDstFileName, cAEntity.caDriverPath);
        }
        /// <summary>
        /// 解密文件
        /// </summary>
        /// <param name="sSrcFileName">加密后的文件</param>
        /// <param name="sDstFileName">解密后的文件</param>
        /// <returns></returns>
        public bool GGZY_DecryptFile(string sSrcFileName, string sDstFileName)
        {
            GetKeyCAEntity();
            if (cAEntity == null) { return false; }
            CAToolHelper CAToolHelper = new CAToolHelper();
            return CAToolHelper.GGZY_DecryptFile(sSrcFileName, sDstFileName, cAEntity.caDriverPath);
        }
        /// <summary>
        /// 加密字符串，字符串长度必须为16的倍数
        /// </summary>
        /// <param name="sData"></param>
        /// <returns></returns>
        public string GGZY_EncryptStr(string sData)
        {
            GetKeyCAEntity();
            if (cAEntity == null) { return ""; }
            CAToolHelper CAToolHelper = new CAToolHelper();
            return CAToolHelper.GGZY_EncryptStr(sData, cAEntity.caDriverPath);
        }
        /// <summary>
        /// 解密字符串，字符串长度必须为16的倍数
        /// </summary>
        /// <param name="sData"></param>
        /// <returns></returns>
        public string GGZY_DecryptStr(string sData)
        {
            GetKeyCAEntity();
            if (cAEntity == null) { return ""; }
            CAToolHelper CAToolHelper = new CAToolHelper();
            return CAToolHelper.GGZY_DecryptStr(sData, cAEntity.caDriverPath);
        }
        public string GGZY_ComputeHash(string sFilePath)
        {
            return HashHelper.ComputeMD5(sFilePath);
        }
        private string signCert;
        private string signData;
        /// <summary>
        /// Clears signCert and signData first, so after a failed device lookup GGZY_GetSignCert and
        /// GGZY_GetSignData return empty strings rather than a previous signature. On success,
        /// CAToolHelper fills both through out parameters.
        /// </summary>
        public bool GGZY_PKCS1(string sData)
        {
            signCert = signData = "";
            GetKeyCAEntity();
            if (cAEntity == null) { return false; }
            CAToolHelper CAToolHelper = new CAToolHelper();
            return CAToolHelper.GGZY_PKCS1(sData, cAEntity.caDriverPath, out signCert, out signData);
        }

        public string GGZY_GetSignCert()
        {
            return signCert;
        }

        public string GGZY_GetSignData()
        {
            return signData;
        }

        public int GGZY_GetLastError()
        {
            return code;
        }

        /// <summary>
        /// Maps the three known codes to messages; any other code, including 0, gives an empty
        /// string.
        /// </summary>
        public string GGZY_FormatError(int dwErr)
        {
            string Str = "";
            switch (dwErr)
            {
                case -1:
                    Str = "调用失败";
                    break;
                case -100:
                    Str = "加密证书公钥获取失败";
                    break;
                case -101:
                    Str = "会话密钥获取失败";
                    break;
            }
            return Str;
        }
        /// <summary>
        /// 获取CA类型
        /// 定义如下
        /// 1	电子签名认证证书
        /// 7	通标CA
        /// 8	人大CA
        /// 13	DTCA
        /// 15	京投CA
        /// 21	走马CA
        /// 27	吉大CA
        /// 29	钱塘CA
        /// 33	交通CA
        /// 35	龙亿CA
        /// 45	海泰CA
        /// 53	太力CA
        /// 55	思必达CA
        /// 60	华夏CA
        /// 
        /// </summary>
        /// <returns></returns>
        public int GGZY_GetCAType()
        {
            // Returns -1 when no config entry matches the inserted key.
            GetKeyCAEntity();
            if (cAEntity == null) { return -1; }
            return cAEntity.raOrgCode;
        }

        /// <summary>
        /// With an empty sCert, the inserted key's matched entry is used only if its raOrgCode
        /// equals nCAType. With a certificate supplied, the first raList entry whose raOrgCode
        /// equals nCAType supplies the driver path, whether or not it matches the inserted key. For
        /// example, nCAType 7 with a certificate picks the first entry coded 7 in config order.
        /// </summary>
        public string GGZY_EncryptSessionKey(string sData, string sCert, int nCAType)
        {
            GetKeyCAEntity();
            if (string.IsNullOrEmpty(sCert))
            {
                if (cAEntity == null) { return ""; }
                if (cAEntity.raOrgCode == nCAType)
                {
                    CAToolHelper CAToolHelper = new CAToolHelper();
                    return CAToolHelper.GGZY_EncryptSessionKey(sData, sCert, cAEntity.caDriverPath);
                }
                else return "";
            }
            else
            {
                // keyEntity can be null here, since GetKeyCAEntity has just reloaded it from the
                // config.
                if (keyEntity == null) { return ""; }
                var raItem = keyEntity.raList.Where(u => u.raOrgCode == nCAType).FirstOrDefault();
                if(raItem == null) { return ""; }
                CAToolHelper CAToolHelper = new CAToolHelper();
                return CAToolHelper.GGZY_EncryptSessionKey(sData, sCert, raItem.caDriverPath);
            }
        }

        public string GGZY_GetVersion()
        {
            GetKeyCAEntity();
            if (cAEntity == null) { return ""; }
            CAToolHelper CAToolHelper = new CAToolHelper();
            return CAToolHelper.GGZY_GetVersion(cAEntity.caDriverPath);
        }
        /// <summary>
        /// Null until GGZY_EncryptFileBySessionKey runs; an early false return leaves the previous
        /// value in place.
        /// </summary>
        private string sSessionKey;

        public bool GGZY_EncryptFileBySessionKey(string sSrcFileName, string sDstFileName)
        {
            GetKeyCAEntity();
            if (cAEntity == null) { return false; }
            CAToolHelper cAToolHelper = new CAToolHelper();
            return cAToolHelper.GGZY_EncryptFileBySessionKey(sSrcFileName, sDstFileName, cAEntity.caDriverPath, out sSessionKey);
        }

        public string GGZY_GetSessionKey()
        {
            return sSessionKey;
        }

        public bool GGZY_EncryptFileByJTT(string sSrcFileName, string sDstFileName)
        {
            GetKeyCAEntity();
            if (cAEntity == null) { return false; }
            CAToolHelper cAToolHelper = new CAToolHelper();
            return cAToolHelper.GGZY_EncryptFileByJTT(sSrcFileName, sDstFileName, cAEntity.caDriverPath);
        }

        /// <summary>
        /// The sSessionKey parameter hides the field of the same name, so the key the caller passes
        /// in is used, not the one stored by GGZY_EncryptFileBySessionKey.
        /// </summary>
        public bool GGZY_DecryptFileByJTT(string sSrcFileName, string sDstFileName, string sSessionKey)
        {
            GetKeyCAEntity();
            if (cAEntity == null) { return false; }
            CAToolHelper cAToolHelper = new CAToolHelper();
            return cAToolHelper.GGZY_DecryptFileByJTT(sSrcFileName, sDstFileName, sSessionKey, cAEntity.caDriverPath);
        }
        /// <summary>
        /// Encrypts with the caller-supplied certificate sCert, while GGZY_DecryptFileBySL takes no
        /// certificate and relies only on the inserted key's entry.
        /// </summary>
        public bool GGZY_EncryptFileBySL(string sSrcFileName, string sDstFileName, string sCert)
        {
            GetKeyCAEntity();
            if (cAEntity == null) { return false; }
            CAToolHelper cAToolHelper = new CAToolHelper();
            return cAToolHelper.GGZY_EncryptFileByTbrDevCert(sSrcFileName, sDstFileName, sCert, cAEntity.caDriverPath);
        }
        public bool GGZY_DecryptFileBySL(string sSrcFileName, string sDstFileName)
        {
            GetKeyCAEntity();
            if (cAEntity == null) { return false; }
            CAToolHelper cAToolHelper = new CAToolHelper();
            return cAToolHelper.GGZY_DecryptFileByTbrCert(sSrcFileName, sDstFileName, cAEntity.caDriverPath);
        }

        /// <summary>
        /// Needs no device lookup. It only reads the header of the given file and throws if the
        /// header is not in the expected layout.
        /// </summary>
        public string GGZY_GetFileSessionKey(string sDstFileName)
        {
            return GetStrSessionKey64(sDstFileName);
        }
        /// <summary>
        /// 获取公钥
        /// </summary>
        /// <returns></returns>
        public string GGZY_GetPublicKey()
        {
            // Leaves NCertType at 0 after returning, so later GGZY_ParseCert calls on this object
            // also use type 0 until it is set again.
            GGZY_SerCertType(0);
            // Type 7 selects the public-key field in GGZY_ParseCert's numbering, and its text
            // result is then handed to X509Helper.
            var sCert = GGZY_ParseCert("", 7);
            return X509Helper.GetPublicKey(sCert);
        }
        /// <summary>
        /// 验证PIN码
        /// </summary>
        /// <param name="szPIN"></param>
        /// <returns></returns>
        public string GGZY_VerifyPIN(string szPIN)
        {
            // Returns the SKFHelper result and the error count joined by '@'. For example, a
            // result of 0 with the count set to 3 gives "0@3", and "-1@-1" means no config entry
            // matched. The PIN goes to the provider module named in keyEntity.skfPath, not to the
            // entry's caDriverPath.
            GetKeyCAEntity();
            if (cAEntity == null) { return "-1@-1"; }
            int errCount = 0;
            SKFHelper skfHelper = new SKFHelper();
            return skfHelper.VerifyPIN(keyEntity.skfPath, szPIN, ref errCount).ToString()+"@"+ errCount.ToString();
        }
        /// <summary>
        /// 对称解密
        /// </summary>
        /// <param name="sSrcFileName"></param>
        /// <param name="sDstFileName"></param>
        /// <param name="sKey">base64编码后接对称密钥</param>
        /// <returns></returns>
        public bool GGZY_SymmetricDecryptFile(string sSrcFileName, string sDstFileName, string sKey)
        {
            // Skips the device lookup entirely and always uses the fixed driver library name.
            CAToolHelper cAToolHelper = new CAToolHelper();
            return cAToolHelper.GGZY_SymmetricDecryptFile(sSrcFileName, sDstFileName, sKey, "JSZY_CATool.dll");
        }
        /// <summary>
        /// Header layout: a 4-byte marker that must equal one of the four values below, then a
        /// 4-byte length, then that many key bytes, which are returned as Base64. Both integers are
        /// read with BitConverter, so they follow the machine's byte order.
        /// </summary>
        private string GetStrSessionKey64(string sDstFileName)
        {
            int nMagic1 = 0x31544731;
            int nMagic2 = 0x31544732;
            int nMagic3 = 0x31544733;
            int nMagic4 = 0x31544734;

            FileStream fs = null;
            BinaryReader br = null;
            try
            {
                fs = File.OpenRead(sDstFileName);

                //声明fs操作的二进制对象
                br = new BinaryReader(fs);
                //读取开始标志
                int ilen = 4;
                int hMagic;
                byte[] bBackBuf;
                bBackBuf = new byte[ilen];
                br.Read(bBackBuf, 0, ilen);

                hMagic = BitConverter.ToInt32(bBackBuf, 0);
                // The four accepted markers differ only in their lowest byte.
                if (hMagic != nMagic1 &&
                    hMagic != nMagic2 &&
                    hMagic != nMagic3 &&
                    hMagic != nMagic4)
                {
                    throw new Exception("文件格式错误");
                }

                //读取文件密钥长度
                br.Read(bBackBuf, 0, ilen);
                int nKeyFileNameLen = BitConverter.ToInt32(bBackBuf, 0);
                // The length must be non-negative and no larger than the file size minus the 8
                // header bytes, so a 100-byte file allows at most 92. A 128-byte key comes back as
                // 172 Base64 characters.
                if (nKeyFileNameLen < 0 || nKeyFileNameLen > fs.Length - 2 * ilen)
                {
                    throw new Exception("文件格式错误");
                }

                byte[] bSetKeyFileName = new byte[nKeyFileNameLen];
                br.Read(bSetKeyFileName, 0, nKeyFileNameLen);

                string base64Key = Convert.ToBase64String(bSetKeyFileName);
                return base64Key;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (br != null)
                {
                    br.Close();
                    br = null;
                }

                if (fs != null)
                {
                    fs.Close();
                    fs = null;
                }
            }
        }
    }
}
