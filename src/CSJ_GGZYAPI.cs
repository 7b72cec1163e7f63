/*
 * Exposes a COM class that works out which config entry matches the USB key currently inserted,
 * then hands certificate, signing and encryption work to CAToolHelper along with that entry's
 * driver path. Most public methods start by calling GetKeyCAEntity, which rereads the JSON config
 * and reloads the device certificates on every call, so nothing about the device is cached between
 * calls. A few results pass through fields instead of return values: GGZY_SetCertType feeds
 * GGZY_ParseCert, GGZY_PKCS1 fills what GGZY_GetSignCert and GGZY_GetSignData return, and
 * GGZY_EncryptFileBySessionKey fills what GGZY_GetSessionKey returns.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;
using System.Web;
using System.Security;
using System.Security.Cryptography;
using SyteTro.Pdf.ca.crypto.lib;
using System.Web.Script.Serialization;

namespace SyteTro
{
    [Guid("85856E17-5D3A-40D2-9A8B-6DC521B46003")]
    [ClassInterface(ClassInterfaceType.None)]
    public class CSJ_GGZYAPI : ActiveXControl, ICSJ_GGZYAPI
    {
        /// <summary>
        /// Replaced by USBHelper's result on every GetKeyCAEntity or SelectEncCertificate call, and
        /// may become null when that read yields nothing.
        /// </summary>
        private InfoKeyModel keyEntity { get; set; } = new InfoKeyModel();
        /// <summary>
        /// The config entry matched to the inserted key's first certificate; null means no usable
        /// match, and every public method that depends on it turns that into its failure value.
        /// </summary>
        private InfoRaModel cAEntity { get; set; } = new InfoRaModel();
        /// <summary>
        /// Config file inside the 32-bit system folder; skfPath values without a colon are checked
        /// for existence in this same folder.
        /// </summary>
        private string path = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86)+ "\\csjconfig.json";
        /// <summary>
        /// Every early exit leaves cAEntity null, so callers need only one null check. An skfPath
        /// containing ':' is checked as a full path; any other value must exist in the 32-bit
        /// system folder, yet the bare skfPath is still what is passed on as the provider module
        /// name.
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
            // A zero from Load counts as failure; any other value goes on to read the first
            // certificate.
            int ret = lisCertificateX.Load();
            if (ret == 0) { return; }
            var sigCert = lisCertificateX.GetAt(0);//默认获取第一个签名密钥对
            cAEntity = null;
            // The first raList entry whose raKeyword occurs anywhere in the certificate subject,
            // compared upper-cased, wins. An empty raKeyword matches every subject, because
            // IndexOf of an empty string returns 0.
            foreach (var raItem in keyEntity.raList)
            {
                if (sigCert.Subject.ToUpper().IndexOf(raItem.raKeyword.ToUpper()) > -1)
                {
                    cAEntity = raItem;
                    break;
                }
            }
        }

        
        /// <summary>
        /// Certificate type passed to GGZY_ParseCert; it stays 1 until GGZY_SetCertType changes it,
        /// and the new value persists for later calls.
        /// </summary>
        private int NCertType = 1;
        private int code = 0;
        /// <summary>
        /// Repeats the config and file checks of GetKeyCAEntity but does no CA matching. Returns
        /// the first loaded certificate whose KeyUsage equals Key_Encipherment, or null when none
        /// does or any check fails; cAEntity is cleared as a side effect.
        /// </summary>
        public CertificateX SelectEncCertificate()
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
            return lisCertificateX.lisCertificateX.Where(u => u.KeyUsage == (int)KeyUsage.Key_Encipherment).FirstOrDefault();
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
            return CAToolHelper.GGZY_ParseCert(NCertType, sCert, nType, cAEntity.caDriverPath);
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
        /// <summary>
        /// Needs no device lookup: the hash is computed locally on the file, and a missing file
        /// gives an empty string.
        /// </summary>
        public string GGZY_ComputeHash(string sFilePath)
        {
            return HashHelper.ComputeMD5(sFilePath);
        }
        /// <summary>
        /// Output of the last GGZY_PKCS1 call. Both are reset to empty strings at the start of each
        /// call, so a call that finds no CA entry leaves them empty rather than holding the
        /// previous signature.
        /// </summary>
        private string signCert;
        private string signData;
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

        public string GGZY_FormatError(int dwErr)
        {
            return "";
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
            // Returns -1 when no config entry matches the key; otherwise returns the raOrgCode of
            // the matched entry.
            GetKeyCAEntity();
            if (cAEntity == null) { return -1; }
            return cAEntity.raOrgCode;
        }

        /// <summary>
        /// With an empty sCert, the inserted key's own matched entry is used, but only when its
        /// raOrgCode equals nCAType; otherwise the result is empty. With a certificate supplied,
        /// the first raList entry whose raOrgCode equals nCAType is used even if it is not the
        /// entry matching the inserted key. For example, nCAType 8 with a non-empty sCert takes the
        /// first entry coded 8 and uses its driver.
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
                // keyEntity can be null here because GetKeyCAEntity has just reloaded it from the
                // config.
                if (keyEntity == null) { return ""; }
                var raItem = keyEntity.raList.Where(u => u.raOrgCode == nCAType).FirstOrDefault();
                if (raItem == null) { return ""; }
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
        /// Null until GGZY_EncryptFileBySessionKey runs. A call that returns false before reaching
        /// CAToolHelper leaves the previous value in place.
        /// </summary>
        private string sSessionKey;

        public bool GGZY_EncryptFileBySessionKey(string sSrcFileName, string sDstFileName)
        {
            GetKeyCAEntity();
            if (cAEntity == null) { return false; }
            CAToolHelper cAToolHelper = new CAToolHelper();
            return cAToolHelper.GGZY_EncryptFileBySessionKey(sSrcFileName, sDstFileName, cAEntity.caDriverPath,out sSessionKey);
        }

        public string GGZY_GetSessionKey()
        {
            return sSessionKey;
        }
    }
}
