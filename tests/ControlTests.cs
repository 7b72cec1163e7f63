/*
 * Exercises the calls of both controls that work without a USB key: 3DES string encryption, a
 * file's MD5, reading the session key from a file header, error codes and their texts, and the
 * IObjectSafety answers. The last two tests build a RunFolder that lacks either the key lists or
 * the token. They then check that each key call returns its empty, -1, false, null or "-1@-1"
 * answer. RunFolder changes the current directory and an environment variable, so these tests
 * depend on the assembly's disabled parallelization.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace SyteTro.Tests
{
    /// <summary>The controls' jobs that need no USB key, and their answers when no key is there.</summary>
    public class ControlTests
    {
        /// <summary>
        /// IID of IDispatch, for which the control reports scripting safety; the
        /// IPersistPropertyBag IID below is the one for which it reports data safety.
        /// </summary>
        private const string IID_IDispatch = "{00020400-0000-0000-C000-000000000046}";
        private const string IID_IPersistPropertyBag = "{37D84F60-42CB-11CE-8135-00AA004BB851}";

        [Fact]
        public void DesCryptoRoundTripsInEcbAndCbcAndRejectsAWrongKeyLength()
        {
            // Twenty-four characters is the length of a three-key 3DES key; CBC also takes an
            // eight-character IV, one DES block.
            string key = "0123456789abcdefghijklmn";
            string ecb = DesCrypto.Encrypt3Des("招标文件 data", key);
            string cbc = DesCrypto.Encrypt3Des("招标文件 data", key, CipherMode.CBC, "87654321");
            // ECB and CBC over the same text and key must differ, which shows that the mode
            // argument is applied.
            Assert.NotEqual(ecb, cbc);
            Assert.Equal("招标文件 data", DesCrypto.Decrypt3Des(ecb, key));
            Assert.Equal("招标文件 data", DesCrypto.Decrypt3Des(cbc, key, CipherMode.CBC, "87654321"));
            // A five-character key fails in both directions, and the call returns an empty string
            // instead of throwing.
            Assert.Equal("", DesCrypto.Encrypt3Des("data", "short"));
            Assert.Equal("", DesCrypto.Decrypt3Des(ecb, "short"));
        }

        [Fact]
        public void ComputeHashGivesTheFilesMD5AndEmptyForAMissingFile()
        {
            // The file holds "abc", whose MD5 is the well-known 900150983cd24fb0d6963f7d28e17f72,
            // returned as lowercase hex.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "abc");
            GGZY_CrypyAPI api = new GGZY_CrypyAPI();
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", api.GGZY_ComputeHash(file));
            // A path that does not exist gives an empty string, not an exception.
            Assert.Equal("", api.GGZY_ComputeHash(file + ".missing"));
            File.Delete(file);
        }

        [Fact]
        public void GetFileSessionKeyReadsTheHeaderKeyOrThrowsTheFormatError()
        {
            string file = Path.GetTempFileName();
            byte[] key = { 1, 2, 3, 4, 5 };
            using (BinaryWriter writer = new BinaryWriter(File.Create(file)))
            {
                // The header as BinaryWriter lays it out: a little-endian int32 marker, an int32
                // key length, then that many key bytes; the three trailing bytes must not end up
                // in the key.
                writer.Write(0x31544733);
                writer.Write(key.Length);
                writer.Write(key);
                writer.Write(new byte[] { 9, 9, 9 });
            }
            GGZY_CrypyAPI api = new GGZY_CrypyAPI();
            // The answer is the Base64 of exactly the five key bytes, so the length field bounds
            // the read.
            Assert.Equal(Convert.ToBase64String(key), api.GGZY_GetFileSessionKey(file));
            File.WriteAllText(file, "plain text file");
            // Text without the marker makes the call throw a plain Exception carrying the format
            // error text.
            Assert.Equal("文件格式错误", Assert.Throws<Exception>(() => api.GGZY_GetFileSessionKey(file)).Message);
            File.Delete(file);
        }

        [Fact]
        public void FormatErrorAndGetLastError()
        {
            GGZY_CrypyAPI api = new GGZY_CrypyAPI();
            // A new GGZY_CrypyAPI reports -1 before any call, while CSJ_GGZYAPI starts at 0 and
            // maps -1 to no text; a code without a text, such as 5, gives an empty string.
            Assert.Equal(-1, api.GGZY_GetLastError());
            Assert.Equal("调用失败", api.GGZY_FormatError(-1));
            Assert.Equal("加密证书公钥获取失败", api.GGZY_FormatError(-100));
            Assert.Equal("会话密钥获取失败", api.GGZY_FormatError(-101));
            Assert.Equal("", api.GGZY_FormatError(5));
            CSJ_GGZYAPI csj = new CSJ_GGZYAPI();
            Assert.Equal(0, csj.GGZY_GetLastError());
            Assert.Equal("", csj.GGZY_FormatError(-1));
        }

        [Fact]
        public void InterfaceSafetyOptionsAnswerIEForScriptingDataAndUnknownInterfaces()
        {
            IObjectSafety safety = new CSJ_GGZYAPI();
            Guid riid = new Guid(IID_IDispatch);
            int supported = 0, enabled = -1;
            // For IDispatch, both option bits are supported (1 + 2 = 3), but only bit 1, the
            // untrusted-caller bit, is enabled.
            Assert.Equal(0, safety.GetInterfaceSafetyOptions(ref riid, ref supported, ref enabled));
            Assert.Equal(3, supported);
            Assert.Equal(1, enabled);
            Assert.Equal(0, safety.SetInterfaceSafetyOptions(ref riid, 1, 1));
            // Enabling both bits on IDispatch fails with E_FAIL, while setting bit 1 alone
            // succeeds.
            Assert.Equal(unchecked((int)0x80004005), safety.SetInterfaceSafetyOptions(ref riid, 3, 3));

            riid = new Guid(IID_IPersistPropertyBag);
            Assert.Equal(0, safety.GetInterfaceSafetyOptions(ref riid, ref supported, ref enabled));
            // For IPersistPropertyBag the enabled option is 2, the untrusted-data bit, and setting
            // it succeeds.
            Assert.Equal(2, enabled);
            Assert.Equal(0, safety.SetInterfaceSafetyOptions(ref riid, 2, 2));

            riid = Guid.NewGuid();
            // Any other interface gets E_NOINTERFACE from both Get and Set.
            Assert.Equal(unchecked((int)0x80004002), safety.GetInterfaceSafetyOptions(ref riid, ref supported, ref enabled));
            Assert.Equal(unchecked((int)0x80004002), safety.SetInterfaceSafetyOptions(ref riid, 1, 1));
        }

        [Fact]
        public void WithoutAKeyListTheKeyCallsAnswerNoKey()
        {
            // The token is still made, but the two key lists and SKF_APP.dll are left out, so each
            // no-key answer here comes from their absence.
            using (RunFolder run = new RunFolder(keyLists: false))
            {
                GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                Assert.Equal("", api.GGZY_GetKeySN());
                Assert.Equal(-1, api.GGZY_GetCAType());
                Assert.Equal("", api.GGZY_ParseCert("", 1));
                Assert.False(api.GGZY_EncryptFile("a", "b"));
                Assert.Equal("", api.GGZY_EncryptStr("0123456789abcdef"));
                Assert.False(api.GGZY_PKCS1("data"));
                Assert.Equal("", api.GGZY_GetSignCert());
                Assert.Equal("", api.GGZY_EncryptSessionKey("0123456789abcdef", "", 1));
                Assert.Equal("", api.GGZY_GetVersion());
                // VerifyPIN answers as code@tries; with no key both parts are -1.
                Assert.Equal("-1@-1", api.GGZY_VerifyPIN("111111"));
                Assert.Null(api.SelectSignCertificate());
                Assert.Null(api.SelectEncCertificate());
                CSJ_GGZYAPI csj = new CSJ_GGZYAPI();
                Assert.Equal("", csj.GGZY_GetKeySN());
                Assert.Equal(-1, csj.GGZY_GetCAType());
                Assert.False(csj.GGZY_EncryptFileBySessionKey("a", "b"));
                Assert.Null(csj.SelectEncCertificate());
            }
        }

        [Fact]
        public void WithNoTokenPresentTheKeyCallsAnswerNoKey()
        {
            // The key lists are present, but no token folder is made, although SYTETRO_TOKEN still
            // points at its path.
            using (RunFolder run = new RunFolder(token: false))
            {
                GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                Assert.Equal("", api.GGZY_GetKeySN());
                Assert.Equal(-1, api.GGZY_GetCAType());
                Assert.Null(api.SelectSignCertificate());
                Assert.Equal("", new CSJ_GGZYAPI().GGZY_GetKeySN());
                Assert.Null(new CSJ_GGZYAPI().SelectEncCertificate());
            }
        }
    }
}
