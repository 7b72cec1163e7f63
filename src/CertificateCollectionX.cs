/*
 * Exposes the certificates that SKFHelper reads from a provider module, kept both as an
 * X509Certificate2Collection for the Windows picker and as a CertificateX list for lookups.
 * ProviderModuleName must be set before Load. Load fills the count and replaces both collections
 * when it finds any certificates. Every accessor returns null while the count is 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using SyteTro.Pdf.ca.crypto.lib;

namespace SyteTro
{
    public class CertificateCollectionX : ICertificateCollectionX
    {
        /// <summary>
        /// Set only by Load; until then it is 0, so every getter returns null.
        /// </summary>
        private int size;
        private string providerModuleName;
        private int cfKeyUsage;
        /// <summary>
        /// 证书集合
        /// </summary>
        private X509Certificate2Collection certificate2Collection { get; set; } = new X509Certificate2Collection();

        /// <summary>
        /// 证书集合
        /// </summary>
        public List<CertificateX> lisCertificateX { get; set; } = new List<CertificateX>();

        /// <summary>
        /// Supplies the owner window for the certificate picker dialog.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow", ExactSpelling = true, CharSet = CharSet.Auto)]
        private static extern IntPtr GetForegroundWindow();

        public CertificateX GetAt(int pos)
        {
            // Returns null when nothing is loaded or pos is at or past the count.
            if (size == 0 || pos >= size) return null;
            return lisCertificateX[pos];
        }

        public CertificateX SelectCertificateDialog()
        {
            if (size == 0) return null;

            // Shows a single-selection picker owned by the foreground window. The choice is mapped
            // back to the CertificateX list by serial number, so a cancel or an unmatched serial
            // gives null.
            X509Certificate2Collection selectedCerts = X509Certificate2UI.SelectFromCollection(certificate2Collection, "选择证书", "",
                    X509SelectionFlag.SingleSelection, GetForegroundWindow());
            if (selectedCerts.Count > 0)
            {
                return lisCertificateX.Where(u => u.SerialNumber == selectedCerts[0].SerialNumber).FirstOrDefault();
            }
            else
                return null;
        }

        public CertificateX SelectEncCertificate()
        {
            if (size == 0) return null;
            // Returns the first certificate whose KeyUsage equals the Key_Encipherment enum value
            // cast to int, or null if none matches.
            return lisCertificateX.Where(u => u.KeyUsage == (int)KeyUsage.Key_Encipherment).FirstOrDefault();
        }
        /// <summary>
        /// 加载证书列表，返回数量
        /// </summary>
        /// <returns></returns>
        public int Load()
        {
            // A missing module name resets the count to 0 without touching SKFHelper.
            if (string.IsNullOrEmpty(providerModuleName))
            {
                size = 0;
                return size;
            }
            // References are copied out before the using block disposes the helper. When the
            // helper reports 0, the previous collections stay, but size 0 hides them.
            using (SKFHelper skfHelper = new SKFHelper(providerModuleName))
            {
                size = skfHelper.Size;
                if (size > 0)
                {
                    certificate2Collection = skfHelper.certificate2Collection;
                    lisCertificateX = skfHelper.lisCertificateX;
                }
            }
            return Size;
        }

        public int Size
        {
            get { return size; }
        }

        public string ProviderModuleName
        {
            set { providerModuleName = value; }
        }

        /// <summary>
        /// The value is only stored; no shown member of this class reads cfKeyUsage.
        /// </summary>
        public int CF_KeyUsage
        {
            set { cfKeyUsage = value; }
        }
    }
}
