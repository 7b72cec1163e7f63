using System;

namespace SyteTro
{
    /// <summary>
    /// 导入证书数据
    /// </summary>
     [System.Reflection.Obfuscation(Exclude = true)]
    class TWUserInfoModel
    {
        /// <summary>
        /// Base64(个人签名证书)
        /// </summary>
         public string signCertBuf { get; set; }
        /// <summary>
        /// 个人签名证书序列号
        /// </summary>
         public string signCertSerialNumber { get; set; }
        /// <summary>
        /// Base64(个人签名证书链)
        /// </summary>
         public string signCertChain { get; set; }
        /// <summary>
        /// 证书使用者DN
        /// </summary>
         public string subjectDn { get; set; }
        /// <summary>
        /// 证书签发者DN
        /// </summary>
         public string issueDn { get; set; }
        /// <summary>
        /// 扩展项 证书有效期开始时间
        /// </summary>
         public string certNotBefore { get; set; }
        /// <summary>
        /// 扩展项 证书有效期结束时间
        /// </summary>
         public string certNotAfter { get; set; }
        /// <summary>
        /// 扩展项 证书状态
        /// </summary>
         public string certStatus { get; set; }
        /// <summary>
        /// 扩展项 证书吊销时间
        /// </summary>
         public string certRevokeDate { get; set; }
        /// <summary>
        /// 扩展项 证书状态 异常原因
        /// </summary>
         public string certRevokeReason { get; set; }
        /// <summary>
        /// 扩展项 证书暂停时间
        /// </summary>
         public string certSuspendDate { get; set; }
        /// <summary>
        /// Base64(个人加密证书)
        /// </summary>
         public string encCertBuf { get; set; }
        /// <summary>
        /// Base64(个人加密证书序列号)
        /// </summary>
         public string encCertSerialNumber { get; set; }
        /// <summary>
        /// Base64(个人加密证书的私钥)  
        /// </summary>
         public string encPrivateKeyUser { get; set; }
        /// <summary>
        /// Base64(明文私钥密文数据然后Base64)
        /// </summary>
         public string userSeal { get; set; }
        /// <summary>
        /// 用户姓名
        /// </summary>
         public string name { get; set; }
    
        /// <summary>
        /// 使用userSeal.key对update_cipher进行加密后Base64
        /// </summary>
         public string userCipher { get; set; }

        /// <summary>
        /// userIV
        /// </summary>
         public string userIV { get; set; }

        /// <summary>
        /// 数字信封
        /// </summary>
         public string sm2EnvelopedKey { get; set; }

         /// <summary>
         /// 加密证书私钥
         /// </summary>
         public String encCertParams { get; set; }
    }
}
