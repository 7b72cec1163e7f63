namespace SyteTro
{
    /// <summary>
    /// CA信息
    /// </summary>
     [System.Reflection.Obfuscation(Exclude = true)]
    class KeyCAEntity
    {
        /// <summary>
        /// CA编号
        /// </summary>
         public string caid { get; set; }
        /// <summary>
        /// 厂商编号
        /// </summary>
         public string keyid { get; set; }
        /// <summary>
        /// 证书主题
        /// </summary>
         public string subject_contains { get; set; }
        /// <summary>
        /// CA类型
        /// </summary>
         public int catype { get; set; }
        /// <summary>
        /// CA名
        /// </summary>
         public string caname { get; set; }
        /// <summary>
        /// 库地址
        /// </summary>
         public string cadll { get; set; }
     
        /// <summary>
        /// 容器名
        /// </summary>
         public string drivername { get; set; }
        /// <summary>
        /// CA驱动地址
        /// </summary>
         public string driverurl { get; set; }

    }
}
