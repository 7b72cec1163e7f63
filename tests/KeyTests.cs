/*
 * Runs both controls against a token built by RunFolder and checks what they read from it. This
 * covers the signing and encryption certificates with their provider and library, the authority
 * code matched through the key lists, PIN checks with a try counter, and loading through
 * CertificateCollectionX. Expected certificate text comes straight from the token's container
 * files, so every comparison is against the bytes the token holds.
 */
using System;
using System.IO;
using Xunit;

namespace SyteTro.Tests
{
    /// <summary>The USB key's certificates, read through its SKF driver.</summary>
    public class KeyTests
    {
        /// <summary>
        /// Base64 of a certificate file in the token's SyteTroContainer, the same form in which the
        /// controls return Content.
        /// </summary>
        private static string Cert(RunFolder run, string name)
        {
            return Convert.ToBase64String(File.ReadAllBytes(Path.Combine(run.Token, "containers", "SyteTroContainer", name)));
        }

        [Fact]
        public void SelectCertificatesGiveTheKeysCertificatesWithProviderAndPath()
        {
            using (RunFolder run = new RunFolder())
            {
                GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                CertificateX sign = api.SelectSignCertificate();
                // KeyUsage 1 marks the signing certificate and 2 the encryption one; both report
                // the same provider name and library file.
                Assert.Equal(Cert(run, "sign.crt"), sign.Content);
                Assert.Equal(1, sign.KeyUsage);
                Assert.Equal(2048, sign.Keybits);
                Assert.Contains("JSZY Test Root CA", sign.Issuer);
                Assert.Equal("HSIC SKF CSP For HD Provider", sign.ProviderName);
                Assert.Equal("SKF_APP.dll", sign.SKFPath);
                CertificateX enc = api.SelectEncCertificate();
                Assert.Equal(Cert(run, "enc.crt"), enc.Content);
                Assert.Equal(2, enc.KeyUsage);
                Assert.Equal("HSIC SKF CSP For HD Provider", enc.ProviderName);
                Assert.Equal("SKF_APP.dll", enc.SKFPath);
                CertificateX csjEnc = new CSJ_GGZYAPI().SelectEncCertificate();
                Assert.Equal(enc.Content, csjEnc.Content);
                // CSJ_GGZYAPI finds the same encryption certificate and also names its container.
                Assert.Equal("SyteTroContainer", csjEnc.ContainerName);
            }
        }

        [Fact]
        public void GetCATypeGivesTheMatchingAuthoritysOrgCodeOrMinusOne()
        {
            using (RunFolder run = new RunFolder())
            {
                Assert.Equal(1, new GGZY_CrypyAPI().GGZY_GetCAType());
                Assert.Equal(1, new CSJ_GGZYAPI().GGZY_GetCAType());
                // A userKeyword of "test user" placed before raKeyword keeps the match, while
                // "another user" drops the answer to -1. Renaming JSZY in both lists gives -1 from
                // both controls.
                run.Replace("hrpdfca.json", "\"raKeyword\"", "\"userKeyword\": \"test user\", \"raKeyword\"");
                Assert.Equal(1, new GGZY_CrypyAPI().GGZY_GetCAType());
                run.Replace("hrpdfca.json", "test user", "another user");
                Assert.Equal(-1, new GGZY_CrypyAPI().GGZY_GetCAType());
                run.Replace("hrpdfca.json", "\"JSZY\"", "\"OTHER CA\"");
                run.Replace("csjconfig.json", "\"JSZY\"", "\"OTHER CA\"");
                Assert.Equal(-1, new GGZY_CrypyAPI().GGZY_GetCAType());
                Assert.Equal(-1, new CSJ_GGZYAPI().GGZY_GetCAType());
            }
        }

        [Fact]
        public void VerifyPINGivesZeroAndTriesOrTheSkfCodeAndOneTryFewer()
        {
            using (RunFolder run = new RunFolder(pin: "246810"))
            {
                GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                Assert.Equal("0@10", api.GGZY_VerifyPIN("246810"));
                // Each wrong PIN returns the SKF code with one try fewer, 9 and then 8; the right
                // PIN afterwards gives 0 and the full ten tries again.
                Assert.Equal(0x0A000024 + "@9", api.GGZY_VerifyPIN("111111"));
                Assert.Equal(0x0A000024 + "@8", api.GGZY_VerifyPIN("111111"));
                Assert.Equal("0@10", api.GGZY_VerifyPIN("246810"));
            }
        }

        [Fact]
        public void CertificateCollectionXLoadsTheKeysCertificates()
        {
            using (RunFolder run = new RunFolder())
            {
                CertificateCollectionX collection = new CertificateCollectionX();
                // Without ProviderModuleName, Load finds nothing and every query answers null.
                Assert.Equal(0, collection.Load());
                Assert.Null(collection.SelectCertificateDialog());
                Assert.Null(collection.SelectEncCertificate());
                Assert.Null(collection.GetAt(0));
                collection.ProviderModuleName = "SKF_APP.dll";
                // Once the library is named, the signing certificate sits at index 0 and the
                // encryption one at 1; an index past the end gives null, not an exception.
                Assert.Equal(2, collection.Load());
                Assert.Equal(2, collection.Size);
                Assert.Equal(Cert(run, "sign.crt"), collection.GetAt(0).Content);
                Assert.Equal(Cert(run, "enc.crt"), collection.GetAt(1).Content);
                Assert.Null(collection.GetAt(2));
                Assert.Equal(Cert(run, "enc.crt"), collection.SelectEncCertificate().Content);
            }
        }
    }
}
