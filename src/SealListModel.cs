/*
 * Data holders for a seal list: SealListModel wraps a list of SealItemModel entries, each
 * describing one seal with string fields plus two string lists.
 */
using System.Collections.Generic;
using System.Reflection;

namespace SyteTro
{
    [Obfuscation(Exclude = true)]
    public class SealListModel
    {
        /// <summary>
        /// Initialized empty, so a new instance never has a null list.
        /// </summary>
        public List<SealItemModel> seallist { get; set; } = new List<SealItemModel>();
    }

    [Obfuscation(Exclude = true)]
    public class SealItemModel
    {
        public string algorithm { get; set; }
        public string createtime { get; set; }
        public string picheight { get; set; }
        public string pictype { get; set; }
        public string picwidth { get; set; }
        public string plaindata { get; set; }
        /// <summary>
        /// Unlike seallist, this and sealsignercerts start as null until assigned.
        /// </summary>
        public List<string> projectcode { get; set; }
        public string provider { get; set; }
        public string sealid { get; set; }
        public string sealmakercert { get; set; }
        public string sealname { get; set; }
        public string sealpic { get; set; }
        public List<string> sealsignercerts { get; set; }
        public string sealtype { get; set; }
        public string signdata { get; set; }
        public string username { get; set; }
        public string validend { get; set; }
        public string validstart { get; set; }
        public string version { get; set; }
        public string sealsbase64 { get; set; }
    }
}
