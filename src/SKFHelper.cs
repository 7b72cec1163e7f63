/*
 * Reads certificates from a USB key, and checks its PIN, through a vendor SKF driver loaded at run
 * time. Each driver export is fetched by name from the loaded module, cast to one of the delegate
 * types below and called in SKF order. The order is: enumerate and connect a device, enumerate and
 * open an application, then open containers or verify the PIN, closing each handle afterwards. The
 * module constructor fills two index-aligned lists, an X509Certificate2Collection and a list of
 * CertificateX, with each readable container's signing and encryption certificates. Dispose
 * releases the driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509;
using SyteTro.Pdf.ca.crypto.lib;

namespace SyteTro
{
    /// <summary>
    /// USB Key SKF接口（GM/T 0016）
    /// </summary>
    public class SKFHelper : IDisposable
    {
        #region dll方法定义
        /// <summary>
        /// Each delegate mirrors one SKF export and can only be obtained once LibraryHelper has
        /// loaded a driver. Every check in this class treats a result of 0 as success.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_EnumDev(bool bPresent, StringBuilder szNameList, out IntPtr pulSize);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_ConnectDev(string szName, out IntPtr phDev);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_DisConnectDev(IntPtr hDev);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_EnumApplication(IntPtr hDev, StringBuilder szAppName, out IntPtr pulSize);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_OpenApplication(IntPtr hDev, string szAppName, out IntPtr phApplication);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_CloseApplication(IntPtr hApplication);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_VerifyPIN(IntPtr hApplication, uint ulPINType, string szPIN, out int pulRetryCount);

        /// <summary>
        /// Receives a byte buffer rather than a StringBuilder because the result is a list of names
        /// separated by NUL characters, which a marshaled string would cut off at the first NUL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_EnumContainer(IntPtr hApplication, byte[] szContainerName, ref int pulSize);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_CreateContainer(IntPtr hApplication, string szContainerName, out IntPtr phContainer);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_OpenContainer(IntPtr hApplication, string szContainerName, out IntPtr phContainer);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_CloseContainer(IntPtr hContainer);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_ExportCertificate(IntPtr hContainer, bool bSignFlag, byte[] pbCert, ref int pulCertLen);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_ImportCertificate(IntPtr hContainer, bool bSignFlag, byte[] pbCert, int ulCertLen);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_GenECCKeyPair(IntPtr hContainer, uint ulAlgId, byte[] pBlob);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_ImportECCKeyPair(IntPtr hContainer, byte[] pEnvelopedKeyBlob);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_DigestInit(IntPtr hDev, uint ulAlgID, byte[] pPubKey, string pucID, int ulIDLen, out IntPtr phHash);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_Digest(IntPtr hHash, byte[] pbData, int ulDataLen, byte[] pbHashData, ref int pulHashLen);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int SKF_ECCSignData(IntPtr hContainer, byte[] pbData, int ulDataLen, byte[] pSignature);
        #endregion

        #region 结构定义
        /// <summary>
        /// Pack = 1 removes padding so the managed layout matches the byte-exact blob, 4 + 32 + 32
        /// = 68 bytes here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Struct_ECCPUBLICKEYBLOB
        {
            public int BitLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] XCoordinate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] YCoordinate;
        }

        /// <summary>
        /// Same shape with 64-byte coordinates, 4 + 64 + 64 = 132 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Struct_ECCPUBLICKEYBLOB2
        {
            public uint BitLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] XCoordinate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] YCoordinate;
        }

        /// <summary>
        /// r and s take 64 bytes each, 128 bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Struct_ECCSIGNATUREBLOB
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] r;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] s;
        }

        /// <summary>
        /// 64 + 64 + 32 + 4 + 256 = 420 bytes, with a fixed 256-byte Cipher array next to the
        /// CipherLen field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Struct_ECCCIPHERBLOB
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] XCoordinate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] YCoordinate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] HASH;
            public int CipherLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public byte[] Cipher;
        }

        /// <summary>
        /// Nests the two blobs above by value, for a total of 4 + 4 + 4 + 64 + 132 + 420 = 628
        /// bytes. Each ByValArray field must hold exactly SizeConst bytes when marshaled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Struct_ENVELOPEDKEYBLOB
        {
            public uint Version;
            public uint ulSymmAlgID;
            public uint ulBits;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] cbEncryptedPriKey;
            public Struct_ECCPUBLICKEYBLOB2 PubKey;
            public Struct_ECCCIPHERBLOB ECCCipherBlob;
        }
        #endregion

        /// <summary>
        /// Holds the loaded SKF driver, and every delegate lookup goes through it. OpenApplication
        /// and ReadContainer use whichever driver it holds at the time, and it stays null after the
        /// parameterless constructor.
        /// </summary>
        private NotHostingDLLHandler LibraryHelper;

        /// <summary>
        /// 证书集合
        /// </summary>
        public X509Certificate2Collection certificate2Collection { get; set; } = new X509Certificate2Collection();

        /// <summary>
        /// 证书集合
        /// </summary>
        public List<CertificateX> lisCertificateX { get; set; } = new List<CertificateX>();

        /// <summary>
        /// Counts the CertificateX list, which grows in step with certificate2Collection by one
        /// entry per exported certificate.
        /// </summary>
        public int Size
        {
            get { return lisCertificateX.Count; }
        }

        /// <summary>
        /// Leaves LibraryHelper null and both lists empty. VerifyPIN still works on such an
        /// instance because it loads its own driver.
        /// </summary>
        public SKFHelper()
        {
        }

        /// <summary>
        /// 加载驱动并读取Key内全部证书（每个容器先签名证书后加密证书）
        /// </summary>
        /// <param name="moduleName">SKF驱动</param>
        public SKFHelper(string moduleName)
        {
            // The driver stays loaded after construction and is released only by Dispose.
            LibraryHelper = new NotHostingDLLHandler(moduleName);
            // Declared outside the try so the finally block can disconnect a device that was
            // connected before a later step failed or returned early.
            IntPtr phDev = IntPtr.Zero;
            try
            {
                IntPtr phApplication = OpenApplication(out phDev);
                // With no device or no application, construction ends with empty lists, and the
                // finally block still disconnects if the connect step succeeded.
                if (phApplication == IntPtr.Zero) return;
                SKF_EnumContainer enumContainer = (SKF_EnumContainer)LibraryHelper.Invoke("SKF_EnumContainer", typeof(SKF_EnumContainer));
                // Uses the two-call pattern: a null buffer asks the driver for the size, then a
                // buffer of that size receives the names.
                int size = 0;
                enumContainer(phApplication, null, ref size);
                byte[] nameList = new byte[size];
                if (size > 0 && enumContainer(phApplication, nameList, ref size) == 0)
                {
                    // The buffer holds NUL-separated names, possibly with trailing terminators, so
                    // empty entries are dropped. For example, A, NUL, B, NUL, NUL yields A then B,
                    // and containers are read in that order.
                    foreach (string containerName in Encoding.UTF8.GetString(nameList).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // An exception thrown here skips the remaining containers and the
                        // application close below. Certificates already read stay in the lists.
                        ReadContainer(phApplication, containerName);
                    }
                }
                ((SKF_CloseApplication)LibraryHelper.Invoke("SKF_CloseApplication", typeof(SKF_CloseApplication)))(phApplication);
            }
            catch (Exception ex)
            {
                // Failures inside the try are logged rather than thrown, so the object is still
                // constructed, possibly with partial or empty lists.
                LogHelper.ShowMsg("SKFHelper:", ex);
            }
            finally
            {
                if (phDev != IntPtr.Zero)
                    ((SKF_DisConnectDev)LibraryHelper.Invoke("SKF_DisConnectDev", typeof(SKF_DisConnectDev)))(phDev);
            }
        }

        /// <summary>
        /// 验证PIN码
        /// </summary>
        /// <returns>SKF返回码，0为成功</returns>
        public int VerifyPIN(string skfPath, string szPIN, ref int retryCount)
        {
            // Stays -1 when no application could be opened, in which case retryCount is left as
            // the caller passed it.
            int rlt = -1;
            // Reassigns the field to a handler for skfPath because OpenApplication reads the
            // field. The using block releases this driver when the method ends.
            using (LibraryHelper = new NotHostingDLLHandler(skfPath))
            {
                IntPtr phDev;
                IntPtr phApplication = OpenApplication(out phDev);
                if (phApplication != IntPtr.Zero)
                {
                    SKF_VerifyPIN verifyPIN = (SKF_VerifyPIN)LibraryHelper.Invoke("SKF_VerifyPIN", typeof(SKF_VerifyPIN));
                    // retryCount receives whatever count the driver reports through its last
                    // parameter.
                    rlt = verifyPIN(phApplication, 1, szPIN, out retryCount);
                    ((SKF_CloseApplication)LibraryHelper.Invoke("SKF_CloseApplication", typeof(SKF_CloseApplication)))(phApplication);
                }
                // Runs even when opening the application failed after a successful connect, since
                // OpenApplication then leaves phDev set.
                if (phDev != IntPtr.Zero)
                    ((SKF_DisConnectDev)LibraryHelper.Invoke("SKF_DisConnectDev", typeof(SKF_DisConnectDev)))(phDev);
            }
            return rlt;
        }

        /// <summary>
        /// 连接第一个设备并打开其第一个应用，失败返回IntPtr.Zero
        /// </summary>
        private IntPtr OpenApplication(out IntPtr phDev)
        {
            // Reset first so that callers see zero whenever no connection was made.
            phDev = IntPtr.Zero;
            string devName = EnumDev(LibraryHelper);
            if (string.IsNullOrEmpty(devName)) return IntPtr.Zero;
            SKF_ConnectDev connectDev = (SKF_ConnectDev)LibraryHelper.Invoke("SKF_ConnectDev", typeof(SKF_ConnectDev));
            // From here on, a failure returns zero but leaves phDev holding the connected handle,
            // which the caller has to disconnect.
            if (connectDev(devName, out phDev) != 0) return IntPtr.Zero;
            IntPtr ptrSize;
            SKF_EnumApplication enumApplication = (SKF_EnumApplication)LibraryHelper.Invoke("SKF_EnumApplication", typeof(SKF_EnumApplication));
            // Two calls: the first, with a null buffer, reports the size needed, and the second
            // fills a buffer of that size.
            if (enumApplication(phDev, null, out ptrSize) != 0) return IntPtr.Zero;
            // The driver writes the whole name list, but the marshaled text stops at the first
            // NUL, so only the first application is opened.
            StringBuilder appName = new StringBuilder((int)ptrSize);
            if (enumApplication(phDev, appName, out ptrSize) != 0) return IntPtr.Zero;
            SKF_OpenApplication openApplication = (SKF_OpenApplication)LibraryHelper.Invoke("SKF_OpenApplication", typeof(SKF_OpenApplication));
            IntPtr phApplication;
            return openApplication(phDev, appName.ToString(), out phApplication) == 0 ? phApplication : IntPtr.Zero;
        }

        /// <summary>
        /// 枚举已插入的设备，返回第一个设备名，失败返回null
        /// </summary>
        internal static string EnumDev(NotHostingDLLHandler libraryHelper)
        {
            // Static, taking the handler as a parameter, so USBHelper can probe a driver without
            // constructing an SKFHelper. A null delegate from the handler gives null.
            SKF_EnumDev enumDev = (SKF_EnumDev)libraryHelper.Invoke("SKF_EnumDev", typeof(SKF_EnumDev));
            if (enumDev == null) return null;
            IntPtr ptrSize;
            // A failed size query, or a size of zero or less, means there is no name to read.
            if (enumDev(true, null, out ptrSize) != 0 || (int)ptrSize <= 0) return null;
            StringBuilder nameList = new StringBuilder((int)ptrSize);
            // As with applications, only the text before the first NUL comes back, which is the
            // first device name.
            return enumDev(true, nameList, out ptrSize) == 0 ? nameList.ToString() : null;
        }

        private void ReadContainer(IntPtr phApplication, string containerName)
        {
            SKF_OpenContainer openContainer = (SKF_OpenContainer)LibraryHelper.Invoke("SKF_OpenContainer", typeof(SKF_OpenContainer));
            IntPtr phContainer;
            // A container that cannot be opened is skipped and the caller moves on to the next
            // one.
            if (openContainer(phApplication, containerName, out phContainer) != 0) return;
            SKF_ExportCertificate exportCertificate = (SKF_ExportCertificate)LibraryHelper.Invoke("SKF_ExportCertificate", typeof(SKF_ExportCertificate));
            // true exports the signing certificate and false the encryption one, so each container
            // adds its signing certificate first. A certificate that is missing or fails to export
            // is skipped.
            foreach (bool bSignFlag in new[] { true, false })
            {
                int certLen = 0;
                if (exportCertificate(phContainer, bSignFlag, null, ref certLen) != 0 || certLen <= 0) continue;
                byte[] pbCert = new byte[certLen];
                if (exportCertificate(phContainer, bSignFlag, pbCert, ref certLen) != 0) continue;
                // Only the length reported by the second call is parsed. Bytes that are not a
                // certificate throw, and the constructor's catch then ends the read.
                X509Certificate2 cert = new X509Certificate2(pbCert.Take(certLen).ToArray());
                certificate2Collection.Add(cert);
                // Built from the certificate just added, which keeps the two lists index-aligned.
                lisCertificateX.Add(ToCertificateX(cert, bSignFlag ? (int)KeyUsage.Key_Signature : (int)KeyUsage.Key_Encipherment, containerName));
            }
            ((SKF_CloseContainer)LibraryHelper.Invoke("SKF_CloseContainer", typeof(SKF_CloseContainer)))(phContainer);
        }

        private static CertificateX ToCertificateX(X509Certificate2 cert, int keyUsage, string containerName)
        {
            // The Unix epoch in UTC, used to turn the validity dates into whole seconds.
            DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // BouncyCastle re-parses the raw bytes to obtain typed key parameters, which expose
            // the RSA modulus or the EC curve.
            var publicKey = new X509CertificateParser().ReadCertificate(cert.RawData).GetPublicKey();
            RsaKeyParameters rsaKey = publicKey as RsaKeyParameters;
            // Thumbprint is SHA-1 hex, and the MD5 value is formatted to match it: upper-case hex
            // with BitConverter's dashes removed. X509Certificate2 returns NotBefore and NotAfter
            // in local time, so the timestamps are converted to UTC seconds and truncated to int,
            // while the SystemTime strings keep local time. Keybits is the RSA modulus length, for
            // example 2048, or otherwise the field size of an EC key's curve, such as 256. A key
            // of any other type throws InvalidCastException.
            return new CertificateX
            {
                Subject = cert.Subject,
                Issuer = cert.Issuer,
                SerialNumber = cert.SerialNumber,
                ThumbprintSHA1 = cert.Thumbprint,
                ThumbprintMD5 = BitConverter.ToString(MD5.Create().ComputeHash(cert.RawData)).Replace("-", ""),
                Content = Convert.ToBase64String(cert.RawData),
                Version = cert.Version.ToString(),
                NotBeforeTimestamp = (int)(cert.NotBefore.ToUniversalTime() - epoch).TotalSeconds,
                NotAfterTimestamp = (int)(cert.NotAfter.ToUniversalTime() - epoch).TotalSeconds,
                NotBeforeSystemTime = cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss"),
                NotAfterSystemTime = cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss"),
                Keybits = rsaKey != null ? rsaKey.Modulus.BitLength : ((ECPublicKeyParameters)publicKey).Parameters.Curve.FieldSize,
                KeyUsage = keyUsage,
                ContainerName = containerName
            };
        }

        /// <summary>
        /// Does nothing when LibraryHelper is null, as it is after the parameterless constructor.
        /// </summary>
        public void Dispose()
        {
            if (LibraryHelper != null)
            {
                LibraryHelper.Dispose();
            }
        }
    }
}
