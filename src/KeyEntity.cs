using System.Collections.Generic;

namespace SyteTro
{
    /// <summary>
    /// 厂商信息
    /// </summary>
     [System.Reflection.Obfuscation(Exclude = true)]
    class KeyEntity
    {
        /// <summary>
        /// 厂商编号
        /// </summary>
         public string keyid { get; set; }
        /// <summary>
        /// VID
        /// </summary>
         public string vid { get; set; }
        /// <summary>
        /// PID
        /// </summary>
         public string pid { get; set; }
        /// <summary>
        /// 厂商名
        /// </summary>
         public string keyname { get; set; }
        /// <summary>
        /// 驱动地址
        /// </summary>
         public string skfdll { get; set; }

        /// <summary>
        /// 可用CA列表
        /// </summary>
         public List<KeyCAEntity> lisca { get; set; }

    }
}
