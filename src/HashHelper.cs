/*
 * Computes the MD5 digest of a file's contents and returns it as lowercase hexadecimal text, or an
 * empty string when the file does not exist.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SyteTro
{
    class HashHelper
    {
        internal static string ComputeMD5(string fileName)
        {
            string hashMD5 = string.Empty;
            //检查文件是否存在，如果文件存在则进行计算，否则返回空值
            if (File.Exists(fileName))
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    MD5 calculator = MD5.Create();
                    Byte[] buffer = calculator.ComputeHash(fs);
                    calculator.Clear();
                    StringBuilder stringBuilder = new StringBuilder();
                    for (int i = 0; i < buffer.Length; i++)
                    {
                        // Two hex digits per byte, so the 16-byte MD5 digest gives 32 characters.
                        stringBuilder.Append(buffer[i].ToString("x2"));
                    }
                    hashMD5 = stringBuilder.ToString();
                }//关闭文件流
            }
            return hashMD5;
        }
    }
}
