/*
 * Exercises the GGZY and CSJ controls end to end: key serial, certificate fields, file and string
 * encryption, signing, session keys and public-key export. Each test opens its own RunFolder,
 * whose Token directory supplies the expected serial number, certificates and keys. Results are
 * checked against values computed independently with BouncyCastle. Wrapped session keys are
 * checked by unwrapping them with the encryption private key, which confirms both their format and
 * which certificate they were wrapped for.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace SyteTro.Tests
{
    /// <summary>The controls' signing and encryption jobs, through the CA library on the key.</summary>
    public class CAToolTests
    {
        /// <summary>
        /// 32 ASCII characters, which is exactly two 16-byte blocks. The string test shows that 15
        /// characters, not a whole block, give an empty result.
        /// </summary>
        private const string Text = "0123456789abcdef0123456789ABCDEF";

        /// <summary>
        /// A non-ASCII prefix plus 5000 filler characters gives a plaintext of several thousand
        /// bytes, so the file routines must handle many blocks and multi-byte UTF-8.
        /// </summary>
        private static string Source(RunFolder run)
        {
            string src = run.At("plain.txt");
            File.WriteAllText(src, "招标文件 " + new string('x', 5000));
            return src;
        }

        /// <summary>
        /// Undoes an RSA PKCS#1 v1.5 wrap with the token's encryption private key, the counterpart
        /// of its encryption certificate.
        /// </summary>
        private static byte[] Unwrap(RunFolder run, string wrapped)
        {
            Pkcs1Encoding rsa = new Pkcs1Encoding(new RsaEngine());
            rsa.Init(false, run.Key("containers/SyteTroContainer/enc.key"));
            byte[] data = Convert.FromBase64String(wrapped);
            return rsa.ProcessBlock(data, 0, data.Length);
        }

        [Fact]
        public void GetKeySNGivesTheKeysSerialNumber()
        {
            using (RunFolder run = new RunFolder())
            {
                // Trim drops surrounding whitespace from the sn file before the comparison.
                Assert.Equal(File.ReadAllText(Path.Combine(run.Token, "sn")).Trim(), new GGZY_CrypyAPI().GGZY_GetKeySN());
            }
        }

        [Fact]
        public void ParseCertReadsTheCertificateOfTheSetType()
        {
            using (RunFolder run = new RunFolder())
            {
                GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                string sn = api.GGZY_GetKeySN();
                X509Certificate enc = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(Path.Combine(run.Token, "containers/SyteTroContainer/enc.crt")));
                // Before any SetCertType call, type 7 returns the encryption certificate as Base64
                // DER.
                Assert.Equal(Convert.ToBase64String(enc.GetEncoded()), api.GGZY_ParseCert("", 7));
                // Type 2 is the serial number as upper-case hex. The control's leading zeros are
                // trimmed because BigInteger.ToString(16) has none.
                Assert.Equal(enc.SerialNumber.ToString(16).ToUpper(), api.GGZY_ParseCert("", 2).TrimStart('0'));
                api.GGZY_SetCertType(0);
                // After switching to type 0, type 3 is the signing certificate's common name,
                // which embeds the key's serial number.
                Assert.Equal("Test User " + sn, api.GGZY_ParseCert("", 3));
                Assert.Contains("O=JSZY Test User", api.GGZY_ParseCert("", 1));
                Assert.NotEqual(Convert.ToBase64String(enc.GetEncoded()), api.GGZY_ParseCert("", 7));
                // GGZY_SerCertType(1) switches back to the encryption certificate.
                api.GGZY_SerCertType(1);
                Assert.Equal(Convert.ToBase64String(enc.GetEncoded()), api.GGZY_ParseCert("", 7));
                // A non-empty first argument names a certificate file, which is parsed in place of
                // the key's certificate.
                Assert.Equal("JSZY Test Root CA", api.GGZY_ParseCert(Path.Combine(run.Token, "ca.crt"), 3));
                // An unsupported field number, and a missing file, both give an empty string
                // rather than an error.
                Assert.Equal("", api.GGZY_ParseCert("", 5));
                Assert.Equal("", api.GGZY_ParseCert(run.At("missing.crt"), 1));

                // Builds a one-day, self-signed, 1024-bit RSA certificate with a long subject to
                // check that ParseCert returns every part of it untruncated.
                X509Name name = new X509Name("CN=Test User With A Long Name,OU=Procurement And Tendering Department,O=Jiangsu Public Resource Trading Center,L=Nanjing,ST=Jiangsu,C=CN");
                IAsymmetricCipherKeyPairGenerator keys = GeneratorUtilities.GetKeyPairGenerator("RSA");
                keys.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
                AsymmetricCipherKeyPair pair = keys.GenerateKeyPair();
                X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
                generator.SetSerialNumber(BigInteger.One);
                generator.SetIssuerDN(name);
                generator.SetSubjectDN(name);
                generator.SetNotBefore(DateTime.UtcNow);
                generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
                generator.SetPublicKey(pair.Public);
                File.WriteAllBytes(run.At("long.crt"), generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private)).GetEncoded());
                string subject = api.GGZY_ParseCert(run.At("long.crt"), 1);
                Assert.Contains("CN=Test User With A Long Name", subject);
                Assert.Contains("OU=Procurement And Tendering Department", subject);
                Assert.Contains("O=Jiangsu Public Resource Trading Center", subject);
            }
        }

        [Fact]
        public void EncryptFileAndDecryptFileRoundTripForTheKeysOwnCertificateOnly()
        {
            using (RunFolder run = new RunFolder())
            {
                GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                string src = Source(run);
                Assert.True(api.GGZY_EncryptFile(src, run.At("enc.bin")));
                // Encryption must change the bytes, and decryption must restore them exactly.
                Assert.NotEqual(File.ReadAllBytes(src), File.ReadAllBytes(run.At("enc.bin")));
                Assert.True(api.GGZY_DecryptFile(run.At("enc.bin"), run.At("dec.txt")));
                Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(run.At("dec.txt")));
                // DecryptFile cannot open a file that SL encrypted to the signing certificate, nor
                // a file that was never encrypted.
                Assert.True(api.GGZY_EncryptFileBySL(src, run.At("other.bin"), api.SelectSignCertificate().Content));
                Assert.False(api.GGZY_DecryptFile(run.At("other.bin"), run.At("other.txt")));
                Assert.False(api.GGZY_DecryptFile(src, run.At("plain.out")));
            }
        }

        [Fact]
        public void EncryptStrAndDecryptStrRoundTripOnlyWholeBlocks()
        {
            using (RunFolder run = new RunFolder())
            {
                GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                string encrypted = api.GGZY_EncryptStr(Text);
                Assert.NotEqual("", encrypted);
                Assert.Equal(Text, api.GGZY_DecryptStr(encrypted));
                // A 15-character input is not a whole block and gives an empty string instead of
                // being padded.
                Assert.Equal("", api.GGZY_EncryptStr("0123456789abcde"));
            }
        }

        [Fact]
        public void PKCS1SignsWithTheKeysSigningCertificate()
        {
            using (RunFolder run = new RunFolder())
            {
                GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                // GGZY_PKCS1 stores a signature and the signing certificate, which the two getters
                // below return.
                Assert.True(api.GGZY_PKCS1("投标 data"));
                Assert.Equal(api.SelectSignCertificate().Content, api.GGZY_GetSignCert());
                X509Certificate cert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(api.GGZY_GetSignCert()));
                // Verifies outside the control with SHA1withRSA over the same UTF-8 bytes, which
                // checks the hash, the padding and the key together.
                ISigner signer = SignerUtilities.GetSigner("SHA1withRSA");
                signer.Init(false, cert.GetPublicKey());
                byte[] data = Encoding.UTF8.GetBytes("投标 data");
                signer.BlockUpdate(data, 0, data.Length);
                Assert.True(signer.VerifySignature(Convert.FromBase64String(api.GGZY_GetSignData())));
            }
        }

        [Fact]
        public void EncryptSessionKeyUsesTheKeysSessionKeyOrTheGivenCertificateOfAKnownCAType()
        {
            using (RunFolder run = new RunFolder())
            {
                GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                // With no certificate and CA type 1, the result equals GGZY_EncryptStr of the same
                // text, so equal inputs must give equal output. CA type 7 gives an empty string.
                Assert.Equal(api.GGZY_EncryptStr(Text), api.GGZY_EncryptSessionKey(Text, "", 1));
                Assert.Equal("", api.GGZY_EncryptSessionKey(Text, "", 7));
                string encCert = api.SelectEncCertificate().Content;
                // With the encryption certificate the text is RSA-wrapped for it, and Unwrap
                // recovers the exact UTF-8 text. CA type 7 is refused here as well.
                string wrapped = api.GGZY_EncryptSessionKey(Text, encCert, 1);
                Assert.Equal(Text, Encoding.UTF8.GetString(Unwrap(run, wrapped)));
                Assert.Equal("", api.GGZY_EncryptSessionKey(Text, encCert, 7));
            }
        }

        [Fact]
        public void GetVersionGivesTheLibrarysVersion()
        {
            using (RunFolder run = new RunFolder())
            {
                // Dotted numbers with at least two parts, for example 1.0 or 2.3.1.
                Assert.Matches(@"^\d+(\.\d+)+$", new GGZY_CrypyAPI().GGZY_GetVersion());
            }
        }

        [Fact]
        public void EncryptFileBySessionKeyGivesTheFilesWrappedKey()
        {
            using (RunFolder run = new RunFolder())
            {
                GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                Assert.True(api.GGZY_EncryptFileBySessionKey(Source(run), run.At("enc.bin")));
                // The session key the control keeps must equal the one read back from the file,
                // and it must unwrap to a 16-byte symmetric key.
                Assert.Equal(api.GGZY_GetFileSessionKey(run.At("enc.bin")), api.GGZY_GetSessionKey());
                Assert.Equal(16, Unwrap(run, api.GGZY_GetSessionKey()).Length);
            }
        }

        [Fact]
        public void EncryptFileByJTTAndDecryptFileByJTTUseTheGivenWrappedKey()
        {
            using (RunFolder run = new RunFolder())
            {
                GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                string src = Source(run);
                // Two encryptions of the same file must use different keys, so a's ciphertext must
                // not decrypt with b's wrapped key.
                Assert.True(api.GGZY_EncryptFileByJTT(src, run.At("a.bin")));
                Assert.True(api.GGZY_EncryptFileByJTT(src, run.At("b.bin")));
                Assert.True(api.GGZY_DecryptFileByJTT(run.At("a.bin"), run.At("a.txt"), api.GGZY_GetFileSessionKey(run.At("a.bin"))));
                Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(run.At("a.txt")));
                Assert.False(api.GGZY_DecryptFileByJTT(run.At("a.bin"), run.At("b.txt"), api.GGZY_GetFileSessionKey(run.At("b.bin"))));
            }
        }

        [Fact]
        public void EncryptFileBySLAndDecryptFileBySLRoundTrip()
        {
            using (RunFolder run = new RunFolder())
            {
                GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                string src = Source(run);
                // SL encrypts to the given certificate. With the key's own encryption certificate,
                // DecryptFileBySL can open the result.
                Assert.True(api.GGZY_EncryptFileBySL(src, run.At("enc.bin"), api.SelectEncCertificate().Content));
                Assert.True(api.GGZY_DecryptFileBySL(run.At("enc.bin"), run.At("dec.txt")));
                Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(run.At("dec.txt")));
            }
        }

        [Fact]
        public void SymmetricDecryptFileTakesThePlainFileKey()
        {
            using (RunFolder run = new RunFolder())
            {
                GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                string src = Source(run);
                Assert.True(api.GGZY_EncryptFile(src, run.At("enc.bin")));
                // The unwrapped 16-byte key, Base64-encoded, is what SymmetricDecryptFile expects,
                // and a different key of the same length must be refused.
                string key = Convert.ToBase64String(Unwrap(run, api.GGZY_GetFileSessionKey(run.At("enc.bin"))));
                Assert.True(api.GGZY_SymmetricDecryptFile(run.At("enc.bin"), run.At("dec.txt"), key));
                Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(run.At("dec.txt")));
                Assert.False(api.GGZY_SymmetricDecryptFile(run.At("enc.bin"), run.At("bad.txt"), Convert.ToBase64String(new byte[16])));
            }
        }

        [Fact]
        public void GetPublicKeyGivesTheSigningCertificatesPublicKey()
        {
            using (RunFolder run = new RunFolder())
            {
                GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                X509Certificate cert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(api.SelectSignCertificate().Content));
                // The expected value is the raw bit-string content of the certificate's public key
                // field.
                byte[] expected = cert.CertificateStructure.SubjectPublicKeyInfo.PublicKeyData.GetBytes();
                Assert.Equal(Convert.ToBase64String(expected), api.GGZY_GetPublicKey());
            }
        }

        [Fact]
        public void CSJControlRunsTheSameJobsThroughItsOwnKeyList()
        {
            using (RunFolder run = new RunFolder())
            {
                // The CSJ control finds its key through csjconfig.json but must reach the same
                // token and give matching results.
                CSJ_GGZYAPI csj = new CSJ_GGZYAPI();
                string src = Source(run);
                Assert.Equal(File.ReadAllText(Path.Combine(run.Token, "sn")).Trim(), csj.GGZY_GetKeySN());
                csj.GGZY_SetCertType(0);
                // For this control, type 0 followed by type 7 returns the bytes of sign.crt as
                // Base64, so that file is stored as DER.
                Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(run.Token, "containers/SyteTroContainer/sign.crt"))), csj.GGZY_ParseCert("", 7));
                Assert.True(csj.GGZY_EncryptFile(src, run.At("enc.bin")));
                Assert.True(csj.GGZY_DecryptFile(run.At("enc.bin"), run.At("dec.txt")));
                Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(run.At("dec.txt")));
                Assert.Equal(Text, csj.GGZY_DecryptStr(csj.GGZY_EncryptStr(Text)));
                Assert.Equal(csj.GGZY_EncryptStr(Text), csj.GGZY_EncryptSessionKey(Text, "", 1));
                Assert.True(csj.GGZY_PKCS1("data"));
                Assert.NotEqual("", csj.GGZY_GetSignData());
                Assert.NotEqual("", csj.GGZY_GetVersion());
                Assert.True(csj.GGZY_EncryptFileBySessionKey(src, run.At("key.bin")));
                // The session key is the 256 bytes after the first 8 of the output file: an 8-byte
                // header, then the wrapped key.
                Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(run.At("key.bin")).Skip(8).Take(256).ToArray()), csj.GGZY_GetSessionKey());
                // Changing the CA name in csjconfig.json from JSZY to OTHER CA leaves no matching
                // key, so GGZY_GetKeySN then returns an empty string.
                run.Replace("csjconfig.json", "\"JSZY\"", "\"OTHER CA\"");
                Assert.Equal("", csj.GGZY_GetKeySN());
            }
        }
    }
}
