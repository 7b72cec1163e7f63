namespace SyteTro
{
    /// <summary>
    /// 电子印章系统客户端配置信息
    /// </summary>
     [System.Reflection.Obfuscation(Exclude = true)]
    class InfoRaModel
    {

        /// <summary>
        /// 注册机构编号
        /// </summary>
        public string raid { get; set; }
        /// <summary>
        /// 机构编号
        /// </summary>
        public int raOrgCode { get; set; }
        /// <summary>
        /// 机构名称
        /// </summary>
        public string raOrgName { get; set; }
        /// <summary>
        /// 机构地址
        /// </summary>
        public string raOrgAddr { get; set; }
        /// <summary>
        /// 证书授权机构编码
        /// </summary>
        public string caid { get; set; }
        /// <summary>
        /// 证书中机构名称关键字
        /// </summary>
        public string raKeyword { get; set; }
        /// <summary>
        /// 证书中用户名称关键字
        /// </summary>
        public string userKeyword { get; set; }
        /// <summary>
        /// 证书授权机构驱动路径
        /// </summary>
        public string caDriverPath { get; set; }
        /// <summary>
        /// 客户端名称
        /// </summary>
        public string clientName { get; set; }
        /// <summary>
        /// 客户端代码
        /// </summary>
        public string clientCode { get; set; }
        /// <summary>
        /// 客户端接口URL地址
        /// </summary>
        public string clientUrl { get; set; }
        /// <summary>
        /// 客户端接口类型
        /// </summary>
        public string clientType { get; set; }
    }
}
