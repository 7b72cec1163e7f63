using System;
using System.Collections.Generic;

namespace SyteTro
{
    /// <summary>
    /// 证书介质
    /// </summary>
     [System.Reflection.Obfuscation(Exclude = true)]
    class InfoKeyModel
    {
        /// <summary>
        /// 介质编号
        /// </summary>
        public string keyid { get; set; }

        /// <summary>
        /// 介质厂商编号
        /// </summary>
        public string keyProduct { get; set; }
        /// <summary>
        /// 介质类型编号
        /// </summary>
        public string keyType { get; set; }
        /// <summary>
        /// 介质VID编号
        /// </summary>
        public string vid { get; set; }
        /// <summary>
        /// 介质PID编号
        /// </summary>
        public string pid { get; set; }
        /// <summary>
        /// 介质名称
        /// </summary>
        public string keyName { get; set; }
        /// <summary>
        /// 介质地址
        /// </summary>
        public string skfPath { get; set; }
        /// <summary>
        /// 存储区名
        /// </summary>
        public string provider { get; set; }

        /// <summary>
        /// 版本更新时间
        /// </summary>
        public DateTime updateTime { get; set; }


        /// <summary>
        /// 注册机构列表
        /// </summary>
        public List<InfoRaModel> raList { get; set; }
    }
}
