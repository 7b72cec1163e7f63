namespace SyteTro
{
    [System.Reflection.Obfuscation(Exclude = true)]
    class TWCertInfoModel
    {
        /// <summary>
        /// 所属者个人名字
        /// </summary>
         public string userName { get; set; }
        /// <summary>
        /// 所属的组织(公司)
        /// </summary>
         public string userOrganization { get; set; }

        /// <summary>
        /// 所属的组织(包括部门，省份名称，公司名称)
        /// </summary>
         public string userOrgunit { get; set; }

        /// <summary>
        /// email
        /// </summary>
         public string userEmail { get; set; }

        /// <summary>
        /// 证书主题中 地址
        /// </summary>
        public string userMobilePhone { get; set; }
        /// <summary>
        /// 证书主题中 邮政编码
        /// </summary>
         public string userSurname { get; set; }
        /// <summary>
        /// 证书主题中 国家
        /// </summary>
         public string userCountry { get; set; }
        /// <summary>
        /// 证书主题中 省
        /// </summary>
         public string userState { get; set; }
    }
}
