/*
 * Writes log lines to a per-day file in a log folder under the application base directory, and for
 * most overloads also to the debug output. Defining DEBUG here keeps the Debug.WriteLine calls
 * compiled into this file even in builds without that symbol.
 */
#define DEBUG
using System;
using System.IO;
using System.Diagnostics;


namespace SyteTro
{
    /// <summary>
    /// 输出日志
    /// </summary>
    public class LogHelper
    {
        /// <summary>
        /// 输出日志
        /// </summary>
        /// <param name="msg"></param>
        public static void ShowMsg(string msg)
        {
            Debug.WriteLine(msg);
            WriteMsg(msg);
        }
        /// <summary>
        /// 输出日志
        /// </summary>
        /// <param name="msg"></param>
        public static void ShowMsg(string msg, Exception ex)
        {
            // Writes to the file only, as three separate timestamped lines. A null ex throws
            // NullReferenceException here, outside any try.
            WriteMsg(msg);
            WriteMsg(ex.Message);
            WriteMsg(ex.StackTrace);
        }

        /// <summary>
        /// 输出日志
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="arg0"></param>
        public static void ShowMsg(string msg,object arg0)
        {
            // A format string using a placeholder above {0} throws FormatException before anything
            // is written.
            Debug.WriteLine(string.Format(msg,arg0));
            WriteMsg(string.Format(msg, arg0));
        }
        /// <summary>
        /// 输出日志
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="arg0"></param>
        /// <param name="arg1"></param>
        public static void ShowMsg(string msg, object arg0,object arg1)
        {
            Debug.WriteLine(string.Format(msg, arg0,arg1));
            WriteMsg(string.Format(msg, arg0, arg1));
        }
        /// <summary>
        /// 写日志
        /// </summary>
        public static void WriteMsg(string msg)
        {
            try
            {
                string LogFilePath = AppDomain.CurrentDomain.BaseDirectory + "log/"; //路径
                if (!Directory.Exists(LogFilePath))
                {
                    Directory.CreateDirectory(LogFilePath);
                }
                string time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                // One file per calendar day, such as 2-digit month and day in yyyy-MM-dd.log; each
                // line is prefixed with a millisecond timestamp.
                string LogFile = LogFilePath + "/" + DateTime.Now.ToString("yyyy-MM-dd") + ".log"; //路径            
                // AppendText creates the file if needed, and each call opens and closes it.
                using (StreamWriter sw = File.AppendText(LogFile))
                {
                    string content = time + ": " + msg;
                    sw.WriteLine(content);
                }
            }
            catch (Exception ex)
            {
                // File errors are swallowed, so WriteMsg itself never throws to callers.
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }

        }
    }
}
