/*
 * Picks the first present key from a JSON list of keys by loading each listed SKF driver in turn
 * and asking it for a device name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace SyteTro.Pdf.ca.crypto.lib
{
    internal class USBHelper
    {
        /// <summary>
        /// 读取介质列表，返回第一个已插入的介质
        /// </summary>
        /// <param name="path">介质列表（json）</param>
        /// <returns>未找到返回null</returns>
        internal static InfoKeyModel GetKeyEntity(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                List<InfoKeyModel> lisKey = new JavaScriptSerializer().Deserialize<List<InfoKeyModel>>(File.ReadAllText(path));
                // A null deserialization result counts as an empty list. Entries are tried in file
                // order, and the first one whose driver reports a device is returned.
                foreach (InfoKeyModel keyItem in lisKey ?? new List<InfoKeyModel>())
                {
                    if (!string.IsNullOrEmpty(keyItem.skfPath) && IsKeyPresent(keyItem.skfPath))
                    {
                        return keyItem;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as unreadable JSON or a driver that throws, is logged and
                // gives null, which also ends the search before later entries.
                LogHelper.ShowMsg("GetKeyEntity:", ex);
            }
            return null;
        }

        /// <summary>
        /// 通过介质的SKF驱动枚举设备
        /// </summary>
        private static bool IsKeyPresent(string skfPath)
        {
            // The driver is loaded only for this probe and released by the using block once it
            // returns.
            using (NotHostingDLLHandler LibraryHelper = new NotHostingDLLHandler(skfPath))
            {
                return !string.IsNullOrEmpty(SKFHelper.EnumDev(LibraryHelper));
            }
        }
    }
}
