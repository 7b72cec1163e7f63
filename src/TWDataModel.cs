using System.Security;

namespace SyteTro
{
    /// <summary>
    /// 导入的用户数据
    /// </summary>
     [System.Reflection.Obfuscation(Exclude = true)]
    class TWDataModel
    {
        /// <summary>
        /// 证书信息
        /// </summary>
         public TWUserInfoModel certInfo { get; set; }
        /// <summary>
        /// 用户信息
        /// </summary>
         public TWUserInfoModel userInfo { get; set; }
    }
}
