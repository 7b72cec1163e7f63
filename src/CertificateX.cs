using System;

namespace SyteTro
{
    public class CertificateX : ICertificateX
    {
        /// <summary>
        /// 持有者
        /// </summary>
        public string Subject { get; set; }

        /// <summary>
        /// SHA1指纹
        /// </summary>
        public string ThumbprintSHA1 { get; set; }

        /// <summary>
        /// MD5指纹
        /// </summary>
        public string ThumbprintMD5 { get; set; }

        /// <summary>
        /// 友好名
        /// </summary>
        public string FriendlyName { get; set; }

        /// <summary>
        /// 证书内容
        /// </summary>
        public string Content { get; set; }

        /// <summary>
        /// 序列号
        /// </summary>
        public string SerialNumber { get; set; }

        /// <summary>
        /// 颁发者
        /// </summary>
        public string Issuer { get; set; }

        /// <summary>
        /// 证书版本
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 生效时间
        /// </summary>
        public int NotBeforeTimestamp { get; set; }

        /// <summary>
        /// 失效时间
        /// </summary>
        public int NotAfterTimestamp { get; set; }

        /// <summary>
        /// 生效时间(友好型)
        /// </summary>
        public string NotBeforeSystemTime { get; set; }
        /// <summary>
        /// 失效时间(友好型)
        /// </summary>
        public string NotAfterSystemTime { get; set; }

        /// <summary>
        /// 公钥位数
        /// </summary>
        public int Keybits { get; set; }

        /// <summary>
        /// 密钥用途
        /// </summary>
        public int KeyUsage { get; set; }

        /// <summary>
        /// 算法
        /// </summary>
        public string Algorithm { get; set; }

        /// <summary>
        /// 证书类型
        /// </summary>
        public string CertType { get; set; }

        /// <summary>
        /// 设备序列号
        /// </summary>
        public string DeviceSN { get; set; }

        /// <summary>
        /// 容器名称
        /// </summary>
        public string ContainerName { get; set; }

        /// <summary>
        /// 厂商名称
        /// </summary>
        public string ProviderName { get; set; }

        /// <summary>
        /// modulepath
        /// </summary>
        public string SKFPath { get; set; }
    }
}
