/*
 * Builds PKCS#10 certificate signing requests and returns each one as Base64-encoded DER. The key
 * pairs come from one of three places: a new Windows CryptoAPI provider container, an SKF device
 * library loaded from disk, or software through SMCrypto. Every method follows the same path. It
 * generates keys, exports the public key and puts its bytes in big-endian order, then assembles
 * the request info (version 0, subject, SubjectPublicKeyInfo and, in the CFCA-named methods,
 * optional [0] attributes). Next it hashes and signs that info's DER bytes with the same key
 * store, and wraps info, algorithm identifier and signature bit string in an outer sequence.
 * Failures are logged or reported and give an empty string. The static subjectDN is shared state:
 * three methods overwrite it with "CN=twca", and the methods that read it use that value from then
 * on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Pkcs;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Asn1.GM;
using System.Management;

namespace SyteTro
{
    /// <summary>
    /// Every field is static, so its values are shared by all callers in the process; a call that
    /// sets subjectDN changes the subject seen by later calls on any thread.
    /// </summary>
    public static class Pkcs10Helper
    {
        public static string keyAlg = "RSA";
        public static string digestAlg = "SHA1";
        /// <summary>
        /// Read only by GetRSACFCAP10, GetSM2CFCAP10 and GetSKFCFCAP10. The value 2 makes them
        /// append the challenge-password and exchange-key attributes; any other value leaves the
        /// request without an attributes element.
        /// </summary>
        public static int certType = 2;
        public static int keyLength = 0;
        public static string cspName = "";
        /// <summary>
        /// Subject read by GetRSACFCAP10, GetSM2CFCAP10 and GetSKFCFCAP10 and parsed by X509Name.
        /// GetTWRSAP10, GetSM2TWP104BC and GetSM2TWP10 assign "CN=twca" here, so after one of them
        /// runs, the initial value is gone for the rest of the process unless a caller sets it
        /// again.
        /// </summary>
        public static string subjectDN = "CN=certRequisition,O=CFCA TEST CA,C=CN";
        public static string containerName = "";

        /// <summary>
        /// Creates an exchange key and a signature RSA key in a new CryptoAPI container and returns
        /// a SHA-1-with-RSA request for the signature key. keylength 1024 gives 1024-bit keys; any
        /// other value, including 0, gives 2048-bit keys.
        /// </summary>
        public static string GetTWRSAP10(int keylength, string provider, string container)
        {
            // The empty string is the failure value: every early return hands it back, and it is
            // still empty when the catch block runs, because it is assigned only as the last step.
            string rtnBase64P10 = "";
            try
            {
                IntPtr phProv = IntPtr.Zero;
                // CRYPT_NEWKEYSET creates the key set and makes the call fail if container already
                // exists under provider, so each call needs a fresh container name.
                if (!CryptoAPIHelper.CryptAcquireContext(ref phProv, container, provider, CryptoAPIHelper.PROV_RSA_FULL, CryptoAPIHelper.CRYPT_NEWKEYSET))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptAcquireContext");
                    return rtnBase64P10;
                }
                IntPtr phKey = IntPtr.Zero;
                // PublicKeyLength is the modulus size in bytes, 256 for 2048 bits or 128 for 1024
                // bits; it is used below to cut the modulus off the end of the exported blob.
                UInt32 flag = (UInt32)CryptoAPIHelper.RSA_KEY_EXPORTABLE_PFLAG.RSA_2048BITKEY;
                int PublicKeyLength = 256;
                if (keylength == 1024)
                {
                    flag = (UInt32)CryptoAPIHelper.RSA_KEY_EXPORTABLE_PFLAG.RSA_1024BITKEY;
                    PublicKeyLength = 128;
                }
                // Both calls write into the same phKey handle, so after the second one it refers
                // to the signature key, and that key is the one exported and described in the
                // request.
                if (!CryptoAPIHelper.CryptGenKey(phProv, CryptoAPIHelper.AT_KEYEXCHANGE, flag, ref phKey))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptGenKey");
                    return rtnBase64P10;
                }
                // AT_SIGNATURE is also the key spec CryptSignHashA uses below, so the request is
                // signed by the key whose public half it carries.
                if (!CryptoAPIHelper.CryptGenKey(phProv, CryptoAPIHelper.AT_SIGNATURE, flag, ref phKey))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptGenKey");
                    return rtnBase64P10;
                }
                UInt32 pcbData = 0;
                // Two-pass export: the call with a null buffer only stores the needed size in
                // pcbData, and the second call fills an array of exactly that size.
                if (!CryptoAPIHelper.CryptExportKey(phKey, IntPtr.Zero, CryptoAPIHelper.PUBLICKEYBLOB, 0, null, ref pcbData))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptExportKey");
                    return rtnBase64P10;
                }
                byte[] pbData = new byte[pcbData];
                if (!CryptoAPIHelper.CryptExportKey(phKey, IntPtr.Zero, CryptoAPIHelper.PUBLICKEYBLOB, 0, pbData, ref pcbData))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptExportKey");
                    return rtnBase64P10;
                }
                // A PUBLICKEYBLOB ends with the modulus, least significant byte first, after a
                // 20-byte header (8-byte BLOBHEADER plus 12-byte RSAPUBKEY). For a 2048-bit key
                // the blob is 276 bytes and startIndex is 276 - 256 = 20.
                int startIndex = (int)pcbData - PublicKeyLength;
                byte[] modulus = pbData.Skip(startIndex).Take(PublicKeyLength).ToArray();
                // Before reversal, modulus[0] is the lowest byte. An RSA modulus is odd, so a zero
                // there means the blob did not hold a usable key, and the method stops with an
                // empty result.
                if (modulus[0] == 0)
                {
                    LogHelper.ShowMsg("公钥导出数据有问题！");
                    return rtnBase64P10;
                }
                // Reversing turns the little-endian CryptoAPI order into the big-endian order that
                // BigInteger and DER use.
                Array.Reverse(modulus);
                // Sign 1 reads the bytes as unsigned, so a modulus whose top bit is set does not
                // become negative.
                BigInteger pkModulus = new BigInteger(1, modulus);
                // The exponent is fixed at 0x010001 (65537) rather than read from the RSAPUBKEY
                // header of the blob.
                BigInteger pkExponent = new BigInteger(1, Hex.Decode("010001"));
                AsymmetricKeyParameter rsaPublicKey = new RsaKeyParameters(false, pkModulus, pkExponent);
                // This assignment changes the shared static subject for every later caller, not
                // just this request.
                subjectDN = "CN=twca";
                X509Name subject = new X509Name(subjectDN);
                SubjectPublicKeyInfo publicKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(rsaPublicKey);
                // The attribute argument is null, so the info encodes only version, subject and
                // key info.
                CertificationRequestInfo info = new CertificationRequestInfo(subject, publicKeyInfo, null);
                //创建算法标识
                AlgorithmIdentifier algorithmIdentifier = new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha1WithRsaEncryption);
                IntPtr phHash = IntPtr.Zero;
                // The hash is created on the same provider handle that holds the signature key,
                // which lets CryptSignHashA sign it with AT_SIGNATURE.
                if (!CryptoAPIHelper.CryptCreateHash(phProv, CryptoAPIHelper.CALG_SHA1, IntPtr.Zero, 0, ref phHash))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptCreateHash");
                    return rtnBase64P10;
                }
                // These exact DER bytes are hashed, and the same info object is placed in the
                // outer request, so the signed bytes and the sent bytes match.
                byte[] pb = info.GetDerEncoded();
                if (!CryptoAPIHelper.CryptHashData(phHash, pb, pb.Length, 0))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptHashData");
                    return rtnBase64P10;
                }
                UInt32 sigdatalen = 0;
                // Two-pass signing again: a null buffer asks only for the signature length in
                // sigdatalen, and the second call writes the signature into a buffer of that size.
                if (!CryptoAPIHelper.CryptSignHashA(phHash, CryptoAPIHelper.AT_SIGNATURE, null, 0, null, ref sigdatalen))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptSignHashA");
                    return rtnBase64P10;
                }
                byte[] sigdata = new byte[sigdatalen];
                if (!CryptoAPIHelper.CryptSignHashA(phHash, CryptoAPIHelper.AT_SIGNATURE, null, 0, sigdata, ref sigdatalen))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptSignHashA");
                    return rtnBase64P10;
                }
                // A failed destroy is only reported; the signature already produced is still used.
                if (!CryptoAPIHelper.CryptDestroyHash(phHash))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptDestroyHash");
                }
                // CryptoAPI returns the signature least significant byte first. Reversing gives
                // the big-endian form that RSA verifiers read; the length stays the modulus size,
                // for example 256 bytes for 2048 bits.
                Array.Reverse(sigdata);
                // The raw signature becomes the bit string with no unused bits, as the request's
                // signature value.
                DerBitString datastring = new DerBitString(sigdata);
                CertificationRequest csr = new CertificationRequest(info, algorithmIdentifier, datastring);
                // The outer structure is info, sha1WithRSAEncryption identifier and signature,
                // encoded and then Base64 encoded for the return value.
                byte[] data = csr.GetEncoded();
                rtnBase64P10 = Convert.ToBase64String(data);
            }
            catch (Exception ex)
            {
                // Any exception is logged with the method name, and the caller gets the empty
                // string.
                LogHelper.ShowMsg("GetTWRSAP10:" + ex);
            }
            return rtnBase64P10;
        }

        /// <summary>
        /// Builds an SM2-with-SM3 request entirely in software: SMCrypto makes the key pair and
        /// signs. The private key exists only in the local priKey array and is gone when the method
        /// returns. This method has no try/catch, so exceptions reach the caller instead of
        /// becoming an empty string.
        /// </summary>
        public static string GetSM2TWP104BC()
        {
            byte[] pubKey, priKey;
            SMCrypto.GenerateSm2Key(out pubKey, out priKey);
            // This method also overwrites the shared static subjectDN with "CN=twca".
            subjectDN = "CN=twca";
            X509Name subject = new X509Name(subjectDN);
            // SubjectPublicKeyInfo is built by hand as a sequence of an AlgorithmIdentifier (the
            // id-ecPublicKey OID with the SM2 curve OID as parameter) and the public key as a bit
            // string.
            Asn1EncodableVector publicKeyInfo = new Asn1EncodableVector();
            DerObjectIdentifier ai1 = new DerObjectIdentifier("1.2.840.10045.2.1");
            DerObjectIdentifier ai2 = new DerObjectIdentifier("1.2.156.10197.1.301");
            DerSequence algorithm = new DerSequence(ai1, ai2);
            // pubKey goes into the bit string unchanged, so it has to be the encoded point form a
            // SubjectPublicKeyInfo expects.
            DerBitString value = new DerBitString(pubKey);
            publicKeyInfo.Add(algorithm);
            publicKeyInfo.Add(value);

            // Version 0, subject and key info make up the request info; with no attributes
            // appended it has exactly these three elements.
            Asn1EncodableVector TBCC = new Asn1EncodableVector(new DerInteger(0), subject, new DerSequence(publicKeyInfo));

            // These DER bytes are what gets signed, and the same TBCC vector is wrapped again in
            // the final output, so both encodings are identical.
            byte[] aoDER = new DerSequence(TBCC).GetDerEncoded();
            byte[] signResult = SMCrypto.Sign(aoDER, priKey, null);
            SKFHelper.Struct_ECCSIGNATUREBLOB signBlob;
            signBlob = new SKFHelper.Struct_ECCSIGNATUREBLOB();
            // The signature bytes are parsed as a DER SEQUENCE of two INTEGERs, r then s. The
            // enumerator is advanced once before each read and assumes both elements are present.
            Asn1Sequence seq = Asn1Sequence.GetInstance(signResult);
            IEnumerator ie = seq.GetEnumerator();
            ie.MoveNext();
            DerInteger rT = (DerInteger)ie.Current;
            // ToByteArray yields two's-complement big-endian bytes, possibly with a leading zero,
            // and new DerInteger(bytes) reads them back the same way, so r and s re-encode
            // unchanged.
            signBlob.r = rT.Value.ToByteArray();
            ie.MoveNext();
            DerInteger sT = DerInteger.GetInstance(ie.Current);
            signBlob.s = sT.Value.ToByteArray();
            AlgorithmIdentifier algorithm2 = new AlgorithmIdentifier(GMObjectIdentifiers.sm2sign_with_sm3);
            DerSequence bitString = new DerSequence(new DerInteger(signBlob.r), new DerInteger(signBlob.s));

            DerBitString result = new DerBitString(bitString);
            // The outer sequence is info, the sm2sign-with-sm3 identifier and the (r, s) sequence
            // wrapped in a bit string, then Base64 encoded.
            return Convert.ToBase64String((new DerSequence(new DerSequence(TBCC), algorithm2, result)).GetEncoded());
        }

        /// <summary>
        /// Loads the SKF library at skfPath, connects to the first device, opens its first
        /// application, verifies szPIN and creates container szContainerName. It then generates an
        /// SM2 key pair in that container and signs a "CN=twca" request on the device. Each step
        /// runs only when the previous call returned 0, so any failure leaves the result empty.
        /// </summary>
        public static string GetSM2TWP104SKF(string skfPath,  string szContainerName, string szPIN = "111111")
        {
            string rtnBase64CSR = "";
            try
            {
                // Each SKF entry point is looked up by name through LibraryHelper.Invoke and cast
                // to the SKFHelper delegate of the same name before it is called.
                NotHostingDLLHandler LibraryHelper = new NotHostingDLLHandler(skfPath);
                SKFHelper.SKF_EnumDev SKF_EnumDev = (SKFHelper.SKF_EnumDev)LibraryHelper.Invoke("SKF_EnumDev", typeof(SKFHelper.SKF_EnumDev));
                IntPtr ptrSize = IntPtr.Zero;
                // Two-pass enumeration: the call with a null buffer returns the needed length in
                // ptrSize. A size of 0 means no device was listed, and the method returns empty
                // without connecting.
                int iRes = SKF_EnumDev(true, null, out ptrSize);//枚举设备
                if ((int)ptrSize > 0)
                {
                    StringBuilder pszNameList = new StringBuilder((int)ptrSize);
                    SKF_EnumDev(true, pszNameList, out ptrSize);//枚举设备
                    Console.WriteLine("SKF_EnumDev-szNameList:" + pszNameList);
                    // Marshalled text ends at the first null character, so szName holds only the
                    // first device name in the list.
                    string szName = pszNameList.ToString();
                    SKFHelper.SKF_ConnectDev SKF_ConnectDev = (SKFHelper.SKF_ConnectDev)LibraryHelper.Invoke("SKF_ConnectDev", typeof(SKFHelper.SKF_ConnectDev));
                    IntPtr phDev = IntPtr.Zero;
                    iRes = SKF_ConnectDev(szName, out phDev);//连接设备
                    if (iRes == 0)
                    {
                        SKFHelper.SKF_EnumApplication SKF_EnumApplication = (SKFHelper.SKF_EnumApplication)LibraryHelper.Invoke("SKF_EnumApplication", typeof(SKFHelper.SKF_EnumApplication));
                        IntPtr ptrSize1 = IntPtr.Zero;
                        // Same two-pass pattern for applications: the first call sizes the buffer,
                        // the second fills it, and only the first listed name reaches
                        // SKF_OpenApplication.
                        iRes = SKF_EnumApplication(phDev, null, out ptrSize1);//pszAppName buffer为null获取大小
                        if (iRes == 0)
                        {
                            StringBuilder pszAppName = new StringBuilder((int)ptrSize1);
                            iRes = SKF_EnumApplication(phDev, pszAppName, out ptrSize1);//pszAppName buffer非null获取数据
                            if (iRes == 0)
                            {
                                IntPtr phApplication = IntPtr.Zero;
                                SKFHelper.SKF_OpenApplication SKF_OpenApplication = (SKFHelper.SKF_OpenApplication)LibraryHelper.Invoke("SKF_OpenApplication", typeof(SKFHelper.SKF_OpenApplication));
                                iRes = SKF_OpenApplication(phDev, pszAppName.ToString(), out phApplication);
                                if (iRes == 0)
                                {
                                    SKFHelper.SKF_VerifyPIN SKF_VerifyPIN = (SKFHelper.SKF_VerifyPIN)LibraryHelper.Invoke("SKF_VerifyPIN", typeof(SKFHelper.SKF_VerifyPIN));
                                    int RetryCount = 0;
                                    // PIN type 1 is passed with szPIN. A rejected PIN gives a
                                    // nonzero iRes, which skips every step up to the disconnect.
                                    iRes = SKF_VerifyPIN(phApplication, 1, szPIN, out RetryCount);//验证pin码
                                    if (iRes == 0)
                                    {
                                        IntPtr phContainer = IntPtr.Zero;
                                        SKFHelper.SKF_CreateContainer SKF_CreateContainer = (SKFHelper.SKF_CreateContainer)LibraryHelper.Invoke("SKF_CreateContainer", typeof(SKFHelper.SKF_CreateContainer));
                                        // The container is created, not opened, and the key pair
                                        // below is generated inside it on the device.
                                        iRes = SKF_CreateContainer(phApplication, szContainerName, out phContainer);//创建容器
                                        if (iRes == 0)
                                        {
                                            SKFHelper.SKF_GenECCKeyPair SKF_GenECCKeyPair = (SKFHelper.SKF_GenECCKeyPair)LibraryHelper.Invoke("SKF_GenECCKeyPair", typeof(SKFHelper.SKF_GenECCKeyPair));//产生Ecc密钥对保存在加密设备内部
                                            // pBlob receives the public key blob; 256 bytes covers
                                            // the 132 bytes read from it (a 4-byte length plus two
                                            // 64-byte coordinate fields).
                                            Byte[] pBlob = new Byte[256];
                                            // The second argument selects the key algorithm for
                                            // the device library and is passed through as it is.
                                            iRes = SKF_GenECCKeyPair(phContainer, 0x00020100, pBlob);
                                            SKFHelper.Struct_ECCPUBLICKEYBLOB pks = new SKFHelper.Struct_ECCPUBLICKEYBLOB();
                                            pks.BitLen = 64;
                                            // X and Y are the last 32 bytes of two 64-byte fields
                                            // that follow a 4-byte length, so X starts at 4 + 32 =
                                            // 36 and Y at 36 + 32 + 32 = 100.
                                            pks.XCoordinate = pBlob.Skip(36).Take(32).ToArray();
                                            pks.YCoordinate = pBlob.Skip(100).Take(32).ToArray();
                                            // A 0x04 prefix followed by X and Y is the
                                            // uncompressed point encoding, 1 + 32 + 32 = 65 bytes
                                            // after Hex.Decode.
                                            string publicKey = new StringBuilder().Append("04").Append(Hex.ToHexString(pks.XCoordinate)).Append(Hex.ToHexString(pks.YCoordinate)).ToString();
                                            // This local subjectDN hides the static field, so this
                                            // method neither reads nor changes the shared subject.
                                            string subjectDN = "CN=twca";
                                            X509Name subject = new X509Name(subjectDN);
                                            Asn1EncodableVector publicKeyInfo = new Asn1EncodableVector();
                                            DerObjectIdentifier ai1 = new DerObjectIdentifier("1.2.840.10045.2.1");
                                            DerObjectIdentifier ai2 = new DerObjectIdentifier("1.2.156.10197.1.301");
                                            DerSequence algorithm = new DerSequence(ai1, ai2);
                                            DerBitString value = new DerBitString(Org.BouncyCastle.Utilities.Encoders.Hex.Decode(publicKey));
                                            publicKeyInfo.Add(algorithm);
                                            publicKeyInfo.Add(value);

                                            Asn1EncodableVector TBCC = new Asn1EncodableVector(new DerInteger(0), subject, new DerSequence(publicKeyInfo));

                                            byte[] aoDER = new DerSequence(TBCC).GetDerEncoded();
                                            // iRes here is still the key-generation result, so
                                            // hashing and signing run only if the device produced
                                            // a key pair.
                                            if (iRes == 0)
                                            {
                                                SKFHelper.SKF_DigestInit SKF_DigestInit = (SKFHelper.SKF_DigestInit)LibraryHelper.Invoke("SKF_DigestInit", typeof(SKFHelper.SKF_DigestInit));
                                                string id = "1234567812345678";
                                                IntPtr phHash = IntPtr.Zero;
                                                // The digest is started with the public key blob and
                                                // the 16-character ID and its length; SM2 signing
                                                // digests depend on both, so the verifier must use
                                                // the same ID.
                                                iRes = SKF_DigestInit(phDev, 1, pBlob, id, id.Length, out phHash);
                                                byte[] digest = new DerSequence(TBCC).GetDerEncoded();
                                                SKFHelper.SKF_Digest SKF_Digest = (SKFHelper.SKF_Digest)LibraryHelper.Invoke("SKF_Digest", typeof(SKFHelper.SKF_Digest));
                                                int Len = 32;
                                                // Len starts at 32, the SM3 output size, and digest
                                                // receives the hash of aoDER, the same DER bytes
                                                // placed in the final request.
                                                iRes = SKF_Digest(phHash, aoDER, aoDER.Length, digest, ref Len);
                                                SKFHelper.Struct_ECCSIGNATUREBLOB signBlob;
                                                signBlob = new SKFHelper.Struct_ECCSIGNATUREBLOB();
                                                Byte[] signBlob2 = new Byte[128];
                                                SKFHelper.SKF_ECCSignData SKF_ECCSignData = (SKFHelper.SKF_ECCSignData)LibraryHelper.Invoke("SKF_ECCSignData", typeof(SKFHelper.SKF_ECCSignData));
                                                // The first 32 bytes of digest are signed, and the
                                                // device writes its signature structure into the
                                                // 128-byte buffer.
                                                iRes = SKF_ECCSignData(phContainer, digest, 32, signBlob2);
                                                // r and s are the last 32 bytes of two 64-byte
                                                // fields: r starts at 32 and s at 64 + 32 = 96.
                                                signBlob.r = signBlob2.Skip(32).Take(32).ToArray();
                                                signBlob.s = signBlob2.Skip(96).Take(32).ToArray();
                                                AlgorithmIdentifier algorithm2 = new AlgorithmIdentifier(GMObjectIdentifiers.sm2sign_with_sm3);
                                                // BigInteger(1, …) reads the bytes as unsigned, so a
                                                // top bit of 1 gets a leading zero in the DER
                                                // INTEGER instead of making it negative.
                                                DerSequence bitString = new DerSequence(new DerInteger(new BigInteger(1, signBlob.r)), new DerInteger(new BigInteger(1, signBlob.s)));
                                                DerBitString result = new DerBitString(bitString);
                                                rtnBase64CSR = Convert.ToBase64String((new DerSequence(new DerSequence(TBCC), algorithm2, result)).GetEncoded());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        // The disconnect sits outside the nested checks but inside the connect
                        // check, so it runs after every successful connect, whether the later
                        // steps succeeded or not.
                        SKFHelper.SKF_DisConnectDev SKF_DisConnectDev = (SKFHelper.SKF_DisConnectDev)LibraryHelper.Invoke("SKF_DisConnectDev", typeof(SKFHelper.SKF_DisConnectDev));
                        iRes = SKF_DisConnectDev(phDev);
                    }
                }
                
            }
            catch (Exception ex)
            {
                // Exceptions from library loading or any SKF call are logged, and the caller gets
                // whatever rtnBase64CSR held, empty unless the last assignment had already run.
                LogHelper.ShowMsg("GetSM2TWP104SKF:" + ex);
            }
            return rtnBase64CSR;
        }

        /// <summary>
        /// Same device flow as GetSM2TWP104SKF, with a different default PIN, a fixed multi-part
        /// local subject, and a fresh 32-byte array as the digest buffer.
        /// </summary>
        public static string GetSM2GMP104SKF(string skfPath, string szContainerName, string szPIN = "123456")
        {
            string rtnBase64CSR = "";
            try
            {
                NotHostingDLLHandler LibraryHelper = new NotHostingDLLHandler(skfPath);
                SKFHelper.SKF_EnumDev SKF_EnumDev = (SKFHelper.SKF_EnumDev)LibraryHelper.Invoke("SKF_EnumDev", typeof(SKFHelper.SKF_EnumDev));
                IntPtr ptrSize = IntPtr.Zero;
                int iRes = SKF_EnumDev(true, null, out ptrSize);//枚举设备
                // A zero size from the first enumeration skips the whole flow, and the empty
                // string is returned.
                if ((int)ptrSize > 0)
                {
                    StringBuilder pszNameList = new StringBuilder((int)ptrSize);
                    SKF_EnumDev(true, pszNameList, out ptrSize);//枚举设备
                    Console.WriteLine("SKF_EnumDev-szNameList:" + pszNameList);
                    // Only the first device name survives marshalling, as in GetSM2TWP104SKF.
                    string szName = pszNameList.ToString();
                    SKFHelper.SKF_ConnectDev SKF_ConnectDev = (SKFHelper.SKF_ConnectDev)LibraryHelper.Invoke("SKF_ConnectDev", typeof(SKFHelper.SKF_ConnectDev));
                    IntPtr phDev = IntPtr.Zero;
                    iRes = SKF_ConnectDev(szName, out phDev);//连接设备
                    if (iRes == 0)
                    {
                        SKFHelper.SKF_EnumApplication SKF_EnumApplication = (SKFHelper.SKF_EnumApplication)LibraryHelper.Invoke("SKF_EnumApplication", typeof(SKFHelper.SKF_EnumApplication));
                        IntPtr ptrSize1 = IntPtr.Zero;
                        iRes = SKF_EnumApplication(phDev, null, out ptrSize1);//pszAppName buffer为null获取大小
                        if (iRes == 0)
                        {
                            StringBuilder pszAppName = new StringBuilder((int)ptrSize1);
                            iRes = SKF_EnumApplication(phDev, pszAppName, out ptrSize1);//pszAppName buffer非null获取数据
                            if (iRes == 0)
                            {
                                IntPtr phApplication = IntPtr.Zero;
                                SKFHelper.SKF_OpenApplication SKF_OpenApplication = (SKFHelper.SKF_OpenApplication)LibraryHelper.Invoke("SKF_OpenApplication", typeof(SKFHelper.SKF_OpenApplication));
                                iRes = SKF_OpenApplication(phDev, pszAppName.ToString(), out phApplication);
                                if (iRes == 0)
                                {
                                    SKFHelper.SKF_VerifyPIN SKF_VerifyPIN = (SKFHelper.SKF_VerifyPIN)LibraryHelper.Invoke("SKF_VerifyPIN", typeof(SKFHelper.SKF_VerifyPIN));
                                    int RetryCount = 0;
                                    // A failed PIN check skips container creation and signing but
                                    // still reaches the disconnect below.
                                    iRes = SKF_VerifyPIN(phApplication, 1, szPIN, out RetryCount);//验证pin码
                                    if (iRes == 0)
                                    {
                                        IntPtr phContainer = IntPtr.Zero;
                                        SKFHelper.SKF_CreateContainer SKF_CreateContainer = (SKFHelper.SKF_CreateContainer)LibraryHelper.Invoke("SKF_CreateContainer", typeof(SKFHelper.SKF_CreateContainer));
                                        iRes = SKF_CreateContainer(phApplication, szContainerName, out phContainer);//创建容器
                                        if (iRes == 0)
                                        {
                                            SKFHelper.SKF_GenECCKeyPair SKF_GenECCKeyPair = (SKFHelper.SKF_GenECCKeyPair)LibraryHelper.Invoke("SKF_GenECCKeyPair", typeof(SKFHelper.SKF_GenECCKeyPair));//产生Ecc密钥对保存在加密设备内部
                                            Byte[] pBlob = new Byte[256];
                                            // pBlob uses the same layout as in GetSM2TWP104SKF;
                                            // the coordinate offsets below depend on it.
                                            iRes = SKF_GenECCKeyPair(phContainer, 0x00020100, pBlob);

                                            SKFHelper.Struct_ECCPUBLICKEYBLOB pks = new SKFHelper.Struct_ECCPUBLICKEYBLOB();
                                            pks.BitLen = 64;
                                            // X is read at 4 + 32 = 36 and Y at 36 + 64 = 100,
                                            // each the last 32 bytes of a 64-byte field.
                                            pks.XCoordinate = pBlob.Skip(36).Take(32).ToArray();
                                            pks.YCoordinate = pBlob.Skip(100).Take(32).ToArray();
                                            string publicKey = new StringBuilder().Append("04").Append(Hex.ToHexString(pks.XCoordinate)).Append(Hex.ToHexString(pks.YCoordinate)).ToString();
                                            // A fixed local subject; the static subjectDN is
                                            // neither read nor changed by this method.
                                            string subjectDN = "C=CN,ST=北京,O=新一代电力交易平台,OU=111111111111111111,CN=示例公司";
                                            X509Name subject = new X509Name(subjectDN);
                                            Asn1EncodableVector publicKeyInfo = new Asn1EncodableVector();
                                            DerObjectIdentifier ai1 = new DerObjectIdentifier("1.2.840.10045.2.1");
                                            DerObjectIdentifier ai2 = new DerObjectIdentifier("1.2.156.10197.1.301");
                                            DerSequence algorithm = new DerSequence(ai1, ai2);
                                            DerBitString value = new DerBitString(Org.BouncyCastle.Utilities.Encoders.Hex.Decode(publicKey));
                                            publicKeyInfo.Add(algorithm);
                                            publicKeyInfo.Add(value);

                                            // The request info has version 0, subject and key
                                            // info, and no attributes element.
                                            Asn1EncodableVector TBCC = new Asn1EncodableVector(new DerInteger(0), subject, new DerSequence(publicKeyInfo));


                                            // Len is both the buffer size passed in and the digest
                                            // length reported back; 32 matches the SM3 output
                                            // size.
                                            int Len = 32;
                                            Byte[] digest = new Byte[Len];

                                            // iRes still holds the key-generation result, so a
                                            // failed generation skips hashing and signing.
                                            if (iRes == 0)
                                            {
                                                SKFHelper.SKF_DigestInit SKF_DigestInit = (SKFHelper.SKF_DigestInit)LibraryHelper.Invoke("SKF_DigestInit", typeof(SKFHelper.SKF_DigestInit));
                                                string id = "1234567812345678";
                                                IntPtr phHash = IntPtr.Zero;
                                                // The digest is tied to the public key blob and the
                                                // 16-character ID, as SM2 signing requires, so
                                                // verification needs the same ID.
                                                iRes = SKF_DigestInit(phDev, 1, pBlob, id, id.Length, out phHash);

                                                // These DER bytes are hashed and are also the info
                                                // encoded in the final request, so the signature
                                                // covers exactly what is sent.
                                                byte[] aoDER = new DerSequence(TBCC).GetDerEncoded();

                                                SKFHelper.SKF_Digest SKF_Digest = (SKFHelper.SKF_Digest)LibraryHelper.Invoke("SKF_Digest", typeof(SKFHelper.SKF_Digest));
                                                iRes = SKF_Digest(phHash, aoDER, aoDER.Length, digest, ref Len);

                                                SKFHelper.Struct_ECCSIGNATUREBLOB signBlob;
                                                signBlob = new SKFHelper.Struct_ECCSIGNATUREBLOB();
                                                Byte[] signBlob2 = new Byte[128];
                                                SKFHelper.SKF_ECCSignData SKF_ECCSignData = (SKFHelper.SKF_ECCSignData)LibraryHelper.Invoke("SKF_ECCSignData", typeof(SKFHelper.SKF_ECCSignData));
                                                // Only the 32 digest bytes are signed; the 128-byte
                                                // result holds r and s in 64-byte fields.
                                                iRes = SKF_ECCSignData(phContainer, digest, 32, signBlob2);
                                                // r is taken from offset 32 and s from offset 96,
                                                // the right-hand 32 bytes of each field.
                                                signBlob.r = signBlob2.Skip(32).Take(32).ToArray();
                                                signBlob.s = signBlob2.Skip(96).Take(32).ToArray();

                                                AlgorithmIdentifier algorithm2 = new AlgorithmIdentifier(GMObjectIdentifiers.sm2sign_with_sm3);
                                                // Unsigned reading of r and s keeps DER INTEGERs
                                                // positive, adding a leading zero byte when the top
                                                // bit is set.
                                                DerSequence bitString = new DerSequence(new DerInteger(new BigInteger(1, signBlob.r)), new DerInteger(new BigInteger(1, signBlob.s)));
                                                DerBitString result = new DerBitString(bitString);
                                                rtnBase64CSR = Convert.ToBase64String((new DerSequence(new DerSequence(TBCC), algorithm2, result)).GetEncoded());

                                            }
                                        }
                                    }
                                }
                            }
                        }
                        SKFHelper.SKF_DisConnectDev SKF_DisConnectDev = (SKFHelper.SKF_DisConnectDev)LibraryHelper.Invoke("SKF_DisConnectDev", typeof(SKFHelper.SKF_DisConnectDev));
                        // The disconnect runs after every successful connect, even when PIN,
                        // container or key steps failed.
                        iRes = SKF_DisConnectDev(phDev);
                    }
                }
                
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("GetSM2GMP104SKF:" + ex);
            }
            return rtnBase64CSR;
        }
        /// <summary>
        /// CryptoAPI version of the SM2 request: it creates an exchange key and a signature SM2 key
        /// in a new container of provider, hashes the "CN=twca" info with SM3 in the provider, and
        /// signs with the signature key. It returns Base64 DER, or the empty string on failure.
        /// </summary>
        public static string GetSM2TWP10(int keylength, string provider, string container)
        {
            string rtnBase64P10 = "";
            try
            {
                IntPtr phProv = IntPtr.Zero;
                // CRYPT_NEWKEYSET makes this fail if container already exists, so each request
                // needs a new container name.
                if (!CryptoAPIHelper.CryptAcquireContext(ref phProv, container, provider, CryptoAPIHelper.PROV_RSA_FULL, CryptoAPIHelper.CRYPT_NEWKEYSET))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptAcquireContext");
                    return rtnBase64P10;
                }


                UInt32 flag1 = CryptoAPIHelper.ECC_256BIT_FLAG;
                IntPtr phkey = IntPtr.Zero;
                // The exchange key is created first and never exported; only the signature key in
                // phKey2 is exported below and used for signing.
                if (!CryptoAPIHelper.CryptGenKey(phProv, CryptoAPIHelper.CALG_SM2_KEYX, flag1, ref phkey))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptGenKey");
                    return rtnBase64P10;
                }

                UInt32 flag2 = CryptoAPIHelper.ECC_256BIT_FLAG;
                IntPtr phKey2 = IntPtr.Zero;
                if (!CryptoAPIHelper.CryptGenKey(phProv, CryptoAPIHelper.CALG_SM2_SIGN, flag2, ref phKey2))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptGenKey");
                    return rtnBase64P10;
                }




                UInt32 pcbData = 0;
                // Two-pass export: size first into pcbData, then data into a buffer of that size.
                if (!CryptoAPIHelper.CryptExportKey(phKey2, IntPtr.Zero, CryptoAPIHelper.PUBLICKEYBLOB, 0, null, ref pcbData))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptExportKey");
                    return rtnBase64P10;
                }
                byte[] pbData = new byte[pcbData];
                if (!CryptoAPIHelper.CryptExportKey(phKey2, IntPtr.Zero, CryptoAPIHelper.PUBLICKEYBLOB, 0, pbData, ref pcbData))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptExportKey");
                    return rtnBase64P10;
                }
                // X is read as 32 bytes at offset 12 and Y as 32 bytes at offset 76, 64 bytes
                // further on. Each is then reversed, because the blob stores them least
                // significant byte first.
                byte[] XCoordinate = pbData.Skip(12).Take(32).ToArray();
                byte[] YCoordinate = pbData.Skip(76).Take(32).ToArray();
                Array.Reverse(XCoordinate);
                Array.Reverse(YCoordinate);
                CryptoAPIHelper.Struct_SM2PUBLICKEYBLOB signPubKey;
                signPubKey = new CryptoAPIHelper.Struct_SM2PUBLICKEYBLOB();
                signPubKey.BitLen = 64;
                signPubKey.XCoordinate = XCoordinate;
                signPubKey.YCoordinate = YCoordinate;
                // After reversal the coordinates are big-endian, so 04 || X || Y is the 65-byte
                // uncompressed point placed in the bit string.
                string publicKey = new StringBuilder().Append("04").Append(Hex.ToHexString(signPubKey.XCoordinate))
                    .Append(Hex.ToHexString(signPubKey.YCoordinate))
                    .ToString();




                // This overwrites the shared static subject for every later caller.
                subjectDN = "CN=twca";


                X509Name subject = new X509Name(subjectDN);
                Asn1EncodableVector publicKeyInfo = new Asn1EncodableVector();
                DerObjectIdentifier ai1 = new DerObjectIdentifier("1.2.840.10045.2.1");
                DerObjectIdentifier ai2 = new DerObjectIdentifier("1.2.156.10197.1.301");
                DerSequence algorithm = new DerSequence(ai1, ai2);
                DerBitString value = new DerBitString(Org.BouncyCastle.Utilities.Encoders.Hex.Decode(publicKey));
                publicKeyInfo.Add(algorithm);
                publicKeyInfo.Add(value);

                // The info has version 0, subject and key info, with no attributes.
                Asn1EncodableVector TBCC = new Asn1EncodableVector(new DerInteger(0), subject, new DerSequence(publicKeyInfo));

                byte[] aoDER = new DerSequence(TBCC).GetDerEncoded();

                IntPtr phHash = IntPtr.Zero;
                // The SM3 hash is created on the provider handle that holds the signature key, so
                // AT_SIGNATURE below selects that SM2 key.
                if (!CryptoAPIHelper.CryptCreateHash(phProv, CryptoAPIHelper.CALG_SM3, IntPtr.Zero, 0, ref phHash))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptCreateHash");
                    return rtnBase64P10;
                }
                if (!CryptoAPIHelper.CryptHashData(phHash, aoDER, aoDER.Length, 0))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptHashData");
                    return rtnBase64P10;
                }
                UInt32 sigdatalen = 0;
                // The length query uses CryptSignHash and the data pass uses CryptSignHashA, with
                // the same arguments.
                if (!CryptoAPIHelper.CryptSignHash(phHash, CryptoAPIHelper.AT_SIGNATURE, null, 0, null, ref sigdatalen))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptSignHashA");
                    return rtnBase64P10;
                }
                byte[] sigdata = new byte[sigdatalen];
                if (!CryptoAPIHelper.CryptSignHashA(phHash, CryptoAPIHelper.AT_SIGNATURE, null, 0, sigdata, ref sigdatalen))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptSignHashA");
                    return rtnBase64P10;
                }
                // A failed destroy is only reported; the signature is still used.
                if (!CryptoAPIHelper.CryptDestroyHash(phHash))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptDestroyHash");
                }

                SKFHelper.Struct_ECCSIGNATUREBLOB signBlob;
                signBlob = new SKFHelper.Struct_ECCSIGNATUREBLOB();
                // The provider's signature is r then s, 32 bytes each and least significant byte
                // first; reversing each makes them big-endian for BigInteger.
                signBlob.r = sigdata.Take(32).ToArray();
                signBlob.s = sigdata.Skip(32).Take(32).ToArray();
                Array.Reverse(signBlob.r);
                Array.Reverse(signBlob.s);




                AlgorithmIdentifier algorithm2 = new AlgorithmIdentifier(GMObjectIdentifiers.sm2sign_with_sm3);
                // Sign 1 keeps both values positive, so a set top bit gives a leading zero byte in
                // the DER INTEGER.
                DerSequence bitString = new DerSequence(new DerInteger(new BigInteger(1, signBlob.r)), new DerInteger(new BigInteger(1, signBlob.s)));

                DerBitString result = new DerBitString(bitString);
                // The outer sequence is info, the sm2sign-with-sm3 identifier and the
                // bit-string-wrapped (r, s) sequence.
                rtnBase64P10 = Convert.ToBase64String((new DerSequence(new DerSequence(TBCC), algorithm2, result)).GetEncoded());

            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("GetSM2TWP10:" + ex); 
            }
            return rtnBase64P10;
        }

        /// <summary>
        /// Creates a 1024-bit exchange key and a signature key (1024-bit when keylength is 1024,
        /// otherwise 2048-bit) in a new container. It signs, with SHA-1, a request whose subject is
        /// the static subjectDN and whose public key is the signature key. When certType is 2, the
        /// exchange key's public half also goes into the request attributes, next to a challenge
        /// password.
        /// </summary>
        public static string GetRSACFCAP10(int keylength, string provider, string container)
        {
            string rtnBase64P10 = "";
            try
            {
                IntPtr phProv = IntPtr.Zero;
                if (!CryptoAPIHelper.CryptAcquireContext(ref phProv, container, provider, CryptoAPIHelper.PROV_RSA_FULL, CryptoAPIHelper.CRYPT_NEWKEYSET))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptAcquireContext");
                    return rtnBase64P10;
                }

                // The exchange key is always 1024-bit whatever keylength says, so its modulus is
                // 128 bytes.
                UInt32 flag1 = (UInt32)CryptoAPIHelper.RSA_KEY_EXPORTABLE_PFLAG.RSA_1024BITKEY;
                int PublicKeyLength1 = 128;
                IntPtr phKey1 = IntPtr.Zero;
                if (!CryptoAPIHelper.CryptGenKey(phProv, CryptoAPIHelper.AT_KEYEXCHANGE, flag1, ref phKey1))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptGenKey");
                    return rtnBase64P10;
                }
                IntPtr phUserKey1 = IntPtr.Zero;

                // A failure here is reported but does not stop the method; the export below uses
                // phKey1 from generation.
                if (!CryptoAPIHelper.CryptGetUserKey(phProv, CryptoAPIHelper.AT_KEYEXCHANGE, ref phUserKey1))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptGetUserKey");
                }

                UInt32 pcbData1 = 0;
                if (!CryptoAPIHelper.CryptExportKey(phKey1, IntPtr.Zero, CryptoAPIHelper.PUBLICKEYBLOB, 0, null, ref pcbData1))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptExportKey");
                    return rtnBase64P10;
                }
                byte[] pbData1 = new byte[pcbData1];
                if (!CryptoAPIHelper.CryptExportKey(phKey1, IntPtr.Zero, CryptoAPIHelper.PUBLICKEYBLOB, 0, pbData1, ref pcbData1))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptExportKey");
                    return rtnBase64P10;
                }
                // The modulus is cut from the end as for the signature key: the blob is 20 + 128 =
                // 148 bytes, so startIndex1 is 20.
                int startIndex1 = (int)pcbData1 - PublicKeyLength1;
                byte[] modulus1 = pbData1.Skip(startIndex1).Take(PublicKeyLength1).ToArray();

                // The modulus is odd, so a zero lowest byte before reversal shows a bad export and
                // ends the method with an empty result.
                if (modulus1[0] == 0)
                {
                    LogHelper.ShowMsg("加密公钥导出数据有问题！");
                    return rtnBase64P10;
                }
                // modulus1 is now big-endian and is used only in the certType 2 attribute below.
                Array.Reverse(modulus1);





                // The signature key size follows keylength: 1024 gives 128 modulus bytes, any
                // other value 2048 bits and 256 bytes.
                UInt32 flag2 = (UInt32)CryptoAPIHelper.RSA_KEY_EXPORTABLE_PFLAG.RSA_2048BITKEY;
                int PublicKeyLength2 = 256;
                if (keylength == 1024)
                {
                    flag2 = (UInt32)CryptoAPIHelper.RSA_KEY_EXPORTABLE_PFLAG.RSA_1024BITKEY;
                    PublicKeyLength2 = 128;
                }
                IntPtr phKey2 = IntPtr.Zero;
                if (!CryptoAPIHelper.CryptGenKey(phProv, CryptoAPIHelper.AT_SIGNATURE, flag2, ref phKey2))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptGenKey");
                    return rtnBase64P10;
                }




                UInt32 pcbData2 = 0;
                if (!CryptoAPIHelper.CryptExportKey(phKey2, IntPtr.Zero, CryptoAPIHelper.PUBLICKEYBLOB, 0, null, ref pcbData2))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptExportKey");
                    return rtnBase64P10;
                }
                byte[] pbData = new byte[pcbData2];
                if (!CryptoAPIHelper.CryptExportKey(phKey2, IntPtr.Zero, CryptoAPIHelper.PUBLICKEYBLOB, 0, pbData, ref pcbData2))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptExportKey");
                    return rtnBase64P10;
                }
                // For a 2048-bit key the blob is 276 bytes, so startIndex2 = 276 - 256 = 20.
                int startIndex2 = (int)pcbData2 - PublicKeyLength2;
                byte[] modulus2 = pbData.Skip(startIndex2).Take(PublicKeyLength2).ToArray();

                if (modulus2[0] == 0)
                {
                    LogHelper.ShowMsg("签名公钥导出数据有问题！");
                    return rtnBase64P10;
                }
                Array.Reverse(modulus2);



                BigInteger pkModulus2 = new BigInteger(1, modulus2);

                // Both keys are described with the fixed exponent 65537 rather than a value read
                // from their blobs.
                BigInteger pkExponent = new BigInteger(1, Hex.Decode("010001"));
                AsymmetricKeyParameter rsaPublicKey = new RsaKeyParameters(false, pkModulus2, pkExponent);
                // Reads the shared static subjectDN, which holds "CN=twca" if a TW method ran
                // earlier in the process.
                X509Name subject = new X509Name(subjectDN);
                SubjectPublicKeyInfo publicKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(rsaPublicKey);
                #region 签名者证书
                // The info is a plain vector of version, subject and key info, so a [0] attributes
                // element can be appended before it is encoded.
                Asn1EncodableVector TlistTemp = new Asn1EncodableVector(new DerInteger(0), subject, publicKeyInfo);
                if (certType == 2)
                {
                    // Two attributes are built, each a SEQUENCE of an OID followed directly by its
                    // value: the challenge password, then the exchange-key request.
                    Asn1EncodableVector p10Attribute = new Asn1EncodableVector();
                    Asn1EncodableVector pass = new Asn1EncodableVector();
                    pass.Add(PkcsObjectIdentifiers.Pkcs9AtChallengePassword);
                    // The password is a fixed value, encoded as a PrintableString made from its
                    // UTF-8 bytes.
                    pass.Add(new DerPrintableString(Encoding.UTF8.GetBytes("111111")));
                    Asn1EncodableVector exReq = new Asn1EncodableVector();
                    exReq.Add(new DerObjectIdentifier("1.2.840.113549.1.9.63"));
                    Asn1EncodableVector attrValue = new Asn1EncodableVector();
                    // The exchange key is encoded as an RSAPublicKey of modulus1 and exponent
                    // 65537, DER-wrapped in an octet string.
                    DerOctetString exchKey = new DerOctetString(new RsaPublicKeyStructure(new BigInteger(1, modulus1), pkExponent));
                    attrValue.Add(new DerInteger(1));
                    attrValue.Add(exchKey);
                    // attrValue is SEQUENCE { INTEGER 1, OCTET STRING key }. It is encoded and
                    // wrapped in a second octet string, so the RSAPublicKey sits two octet-string
                    // layers deep.
                    DerOctetString attrValue2 = new DerOctetString(new DerSequence(attrValue).GetEncoded());
                    exReq.Add(attrValue2);
                    p10Attribute.Add(new DerSequence(pass));
                    p10Attribute.Add(new DerSequence(exReq));
                    // explicit = false gives implicit [0] tagging, so the [0] tag replaces the
                    // sequence's own tag, as the PKCS#10 attributes field uses.
                    TlistTemp.AddOptionalTagged(false, 0, new DerSequence(p10Attribute));
                }

                #endregion

                //创建算法标识
                AlgorithmIdentifier algorithmIdentifier = new AlgorithmIdentifier(PkcsObjectIdentifiers.Sha1WithRsaEncryption);
                IntPtr phHash = IntPtr.Zero;
                // The SHA-1 hash is created on the provider that holds the AT_SIGNATURE key used
                // to sign it.
                if (!CryptoAPIHelper.CryptCreateHash(phProv, CryptoAPIHelper.CALG_SHA1, IntPtr.Zero, 0, ref phHash))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptCreateHash");
                    return rtnBase64P10;
                }
                // Encoded after the attributes are appended. DER is deterministic, so this matches
                // the new DerSequence(TlistTemp) placed in the output, and the signature covers
                // exactly those bytes.
                byte[] pb = new DerSequence(TlistTemp).GetDerEncoded();
                if (!CryptoAPIHelper.CryptHashData(phHash, pb, pb.Length, 0))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptHashData");
                    return rtnBase64P10;
                }
                UInt32 sigdatalen = 0;
                // Size query first, then the signature written into a buffer of the returned
                // length.
                if (!CryptoAPIHelper.CryptSignHash(phHash, CryptoAPIHelper.AT_SIGNATURE, null, 0, null, ref sigdatalen))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptSignHashA");
                    return rtnBase64P10;
                }
                byte[] sigdata = new byte[sigdatalen];
                if (!CryptoAPIHelper.CryptSignHashA(phHash, CryptoAPIHelper.AT_SIGNATURE, null, 0, sigdata, ref sigdatalen))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptSignHashA");
                    return rtnBase64P10;
                }
                if (!CryptoAPIHelper.CryptDestroyHash(phHash))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptDestroyHash");
                }

                // Reversed from CryptoAPI little-endian order to the big-endian signature value
                // the request carries.
                Array.Reverse(sigdata);
                DerBitString datastring = new DerBitString(sigdata);
                // The outer sequence is info, sha1WithRSAEncryption and the signature bit string.
                rtnBase64P10 = Convert.ToBase64String((new DerSequence(new DerSequence(TlistTemp), algorithmIdentifier, datastring)).GetEncoded());
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("GetRSACFCAP10:" + ex);
            }
            return rtnBase64P10;
        }

        /// <summary>
        /// SM2 counterpart of GetRSACFCAP10. It creates an exchange key and a signature SM2 key in
        /// a new container and exports both. It builds a request for the signature key over the
        /// static subjectDN, hashes it with SM3 and signs it in the provider. When certType is 2,
        /// the exchange key's coordinates go into an attribute blob.
        /// </summary>
        public static string GetSM2CFCAP10(int keylength, string provider, string container)
        {
            string rtnBase64P10 = "";
            
            try
            {
                IntPtr phProv = IntPtr.Zero;
                // CRYPT_NEWKEYSET needs a container name that does not exist yet under provider.
                if (!CryptoAPIHelper.CryptAcquireContext(ref phProv, container, provider, CryptoAPIHelper.PROV_RSA_FULL, CryptoAPIHelper.CRYPT_NEWKEYSET))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptAcquireContext");
                    return rtnBase64P10;
                }


                // flag1 is used for both the exchange key and the signature key.
                UInt32 flag1 = CryptoAPIHelper.ECC_256BIT_FLAG;
                IntPtr phkey1 = IntPtr.Zero;
                if (!CryptoAPIHelper.CryptGenKey(phProv, CryptoAPIHelper.CALG_SM2_KEYX, flag1, ref phkey1))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptGenKey");
                    return rtnBase64P10;
                }
                UInt32 pcbData1 = 0;
                if (!CryptoAPIHelper.CryptExportKey(phkey1, IntPtr.Zero, CryptoAPIHelper.PUBLICKEYBLOB, 0, null, ref pcbData1))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptExportKey");
                    return rtnBase64P10;
                }
                byte[] pbData1 = new byte[pcbData1];
                if (!CryptoAPIHelper.CryptExportKey(phkey1, IntPtr.Zero, CryptoAPIHelper.PUBLICKEYBLOB, 0, pbData1, ref pcbData1))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptExportKey");
                    return rtnBase64P10;
                }
                // X at offset 12 and Y at offset 76, 32 bytes each and stored least significant
                // byte first, hence the reversal.
                byte[] XCoordinate1 = pbData1.Skip(12).Take(32).ToArray();
                byte[] YCoordinate1 = pbData1.Skip(76).Take(32).ToArray();
                Array.Reverse(XCoordinate1);
                Array.Reverse(YCoordinate1);




                IntPtr phKey2 = IntPtr.Zero;
                if (!CryptoAPIHelper.CryptGenKey(phProv, CryptoAPIHelper.CALG_SM2_SIGN, flag1, ref phKey2))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptGenKey");
                    return rtnBase64P10;
                }





                UInt32 pcbData2 = 0;
                if (!CryptoAPIHelper.CryptExportKey(phKey2, IntPtr.Zero, CryptoAPIHelper.PUBLICKEYBLOB, 0, null, ref pcbData2))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptExportKey");
                    return rtnBase64P10;
                }
                byte[] pbData2 = new byte[pcbData2];
                if (!CryptoAPIHelper.CryptExportKey(phKey2, IntPtr.Zero, CryptoAPIHelper.PUBLICKEYBLOB, 0, pbData2, ref pcbData2))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptExportKey");
                    return rtnBase64P10;
                }
                // The signature key's coordinates are read with the same offsets as the exchange
                // key's.
                byte[] XCoordinate2 = pbData2.Skip(12).Take(32).ToArray();
                byte[] YCoordinate2 = pbData2.Skip(76).Take(32).ToArray();
                Array.Reverse(XCoordinate2);
                Array.Reverse(YCoordinate2);
                CryptoAPIHelper.Struct_SM2PUBLICKEYBLOB signPubKey;
                signPubKey = new CryptoAPIHelper.Struct_SM2PUBLICKEYBLOB();
                signPubKey.BitLen = 64;
                signPubKey.XCoordinate = XCoordinate2;
                signPubKey.YCoordinate = YCoordinate2;






                // 04 || X || Y, built from the big-endian signature-key coordinates, is the
                // 65-byte point in the SubjectPublicKeyInfo.
                string publicKey = new StringBuilder().Append("04").Append(Hex.ToHexString(signPubKey.XCoordinate))
                    .Append(Hex.ToHexString(signPubKey.YCoordinate))
                    .ToString();

                // Reads the shared static subjectDN, so an earlier TW call leaves "CN=twca" here.
                X509Name subject = new X509Name(subjectDN);
                Asn1EncodableVector publicKeyInfo = new Asn1EncodableVector();
                DerObjectIdentifier ai1 = new DerObjectIdentifier("1.2.840.10045.2.1");
                DerObjectIdentifier ai2 = new DerObjectIdentifier("1.2.156.10197.1.301");
                DerSequence algorithm = new DerSequence(ai1, ai2);
                DerBitString value = new DerBitString(Org.BouncyCastle.Utilities.Encoders.Hex.Decode(publicKey));
                publicKeyInfo.Add(algorithm);
                publicKeyInfo.Add(value);

                Asn1EncodableVector TBCC = new Asn1EncodableVector(new DerInteger(0), subject, new DerSequence(publicKeyInfo));


                #region 签名者证书
                if (certType == 2)
                {
                    Asn1EncodableVector p10Attribute = new Asn1EncodableVector();
                    Asn1EncodableVector pass = new Asn1EncodableVector();
                    pass.Add(PkcsObjectIdentifiers.Pkcs9AtChallengePassword);
                    pass.Add(new DerPrintableString(Encoding.UTF8.GetBytes("111111")));
                    Asn1EncodableVector exReq = new Asn1EncodableVector();
                    exReq.Add(new DerObjectIdentifier("1.2.840.113549.1.9.63"));
                    Asn1EncodableVector attrValue = new Asn1EncodableVector();
                    SKFHelper.Struct_ECCPUBLICKEYBLOB po;
                    po = new SKFHelper.Struct_ECCPUBLICKEYBLOB();
                    po.BitLen = 64;
                    po.XCoordinate = XCoordinate1;
                    po.YCoordinate = YCoordinate1;
                    // The exchange-key value is a fixed 8-byte header, then X, 32 zero bytes, Y
                    // and 32 zero bytes, giving 8 + 32 + 32 + 32 + 32 = 136 bytes in the octet
                    // string.
                    byte[] blobHeader = new byte[] { 0, 180, 0, 0, 0, 1, 0, 0 };
                    byte[] zeroPad = new byte[32];
                    byte[] exchKeyBlob = blobHeader.Concat(po.XCoordinate).Concat(zeroPad).Concat(po.YCoordinate).Concat(zeroPad).ToArray();
                    DerOctetString exchKey = new DerOctetString(exchKeyBlob);
                    attrValue.Add(new DerInteger(1));
                    attrValue.Add(exchKey);
                    // The sequence of INTEGER 1 and the key blob is encoded and wrapped again in
                    // an octet string, the same nesting GetRSACFCAP10 uses.
                    DerOctetString attrValue2 = new DerOctetString(new DerSequence(attrValue).GetEncoded());
                    exReq.Add(attrValue2);
                    p10Attribute.Add(new DerSequence(pass));
                    p10Attribute.Add(new DerSequence(exReq));
                    // The implicit [0] tag marks this element as the request attributes inside
                    // TBCC.
                    TBCC.AddOptionalTagged(false, 0, new DerSequence(p10Attribute));
                }

                #endregion

                IntPtr phHash = IntPtr.Zero;
                if (!CryptoAPIHelper.CryptCreateHash(phProv, CryptoAPIHelper.CALG_SM3, IntPtr.Zero, 0, ref phHash))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptCreateHash");
                    return rtnBase64P10;
                }
                // Encoded after the attributes are appended. Encoding earlier would sign a shorter
                // info than the one sent, and the signature would not verify.
                byte[] aoDER = new DerSequence(TBCC).GetDerEncoded();
                if (!CryptoAPIHelper.CryptHashData(phHash, aoDER, aoDER.Length, 0))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptHashData");
                    return rtnBase64P10;
                }
                UInt32 sigdatalen = 0;
                // Size query with CryptSignHash, then the data call with CryptSignHashA into a
                // buffer of that size.
                if (!CryptoAPIHelper.CryptSignHash(phHash, CryptoAPIHelper.AT_SIGNATURE, null, 0, null, ref sigdatalen))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptSignHashA");
                    return rtnBase64P10;
                }
                byte[] sigdata = new byte[sigdatalen];
                if (!CryptoAPIHelper.CryptSignHashA(phHash, CryptoAPIHelper.AT_SIGNATURE, null, 0, sigdata, ref sigdatalen))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptSignHashA");
                    return rtnBase64P10;
                }
                if (!CryptoAPIHelper.CryptDestroyHash(phHash))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptDestroyHash");
                }

                SKFHelper.Struct_ECCSIGNATUREBLOB signBlob;
                signBlob = new SKFHelper.Struct_ECCSIGNATUREBLOB();
                // r is the first 32 bytes and s the next 32, each least significant byte first
                // until reversed.
                signBlob.r = sigdata.Take(32).ToArray();
                signBlob.s = sigdata.Skip(32).Take(32).ToArray();
                Array.Reverse(signBlob.r);
                Array.Reverse(signBlob.s);

                AlgorithmIdentifier algorithm2 = new AlgorithmIdentifier(GMObjectIdentifiers.sm2sign_with_sm3);
                // Unsigned BigIntegers keep r and s positive in DER, adding a leading zero when
                // the top bit is set.
                DerSequence bitString = new DerSequence(new DerInteger(new BigInteger(1, signBlob.r)), new DerInteger(new BigInteger(1, signBlob.s)));

                DerBitString result = new DerBitString(bitString);
                // The outer sequence is info with its attributes, the sm2sign-with-sm3 identifier
                // and the (r, s) bit string.
                rtnBase64P10 = Convert.ToBase64String((new DerSequence(new DerSequence(TBCC), algorithm2, result)).GetEncoded());



            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("GetSM2CFCAP10:" + ex);
                
            }

            return rtnBase64P10;
        }

        /// <summary>
        /// SKF device version of the CFCA-named SM2 request. It uses a library at a fixed install
        /// path, verifies szPIN, creates the container named by container and generates two key
        /// pairs in it. The request, subject from the static subjectDN, is signed on the device
        /// after SM3 hashing. The second key pair, in pBlob, supplies both the request key and the
        /// certType 2 attribute coordinates.
        /// </summary>
        public static string GetSKFCFCAP10(int keylength, string provider, string container, string szPIN = "")
        {
            string rtnBase64P10 = "";
            try
            {
                // The library path is fixed here, while the TW and GM SKF methods take it from the
                // skfPath parameter.
                string skfPath = "C:\\Program Files (x86)\\HTDriver\\30686\\GEA.dll";
                NotHostingDLLHandler LibraryHelper = new NotHostingDLLHandler(skfPath);
                SKFHelper.SKF_EnumDev SKF_EnumDev = (SKFHelper.SKF_EnumDev)LibraryHelper.Invoke("SKF_EnumDev", typeof(SKFHelper.SKF_EnumDev));
                IntPtr ptrSize = IntPtr.Zero;
                int iRes = SKF_EnumDev(true, null, out ptrSize);//枚举设备
                // Two-pass device enumeration; a zero size returns empty without connecting.
                if ((int)ptrSize > 0)
                {
                    StringBuilder pszNameList = new StringBuilder((int)ptrSize);
                    SKF_EnumDev(true, pszNameList, out ptrSize);//枚举设备
                    // Only the first device name is kept, because marshalled text ends at the
                    // first null character.
                    string szName = pszNameList.ToString();
                    SKFHelper.SKF_ConnectDev SKF_ConnectDev = (SKFHelper.SKF_ConnectDev)LibraryHelper.Invoke("SKF_ConnectDev", typeof(SKFHelper.SKF_ConnectDev));
                    IntPtr phDev = IntPtr.Zero;
                    iRes = SKF_ConnectDev(szName, out phDev);//连接设备
                    if (iRes == 0)
                    {
                        SKFHelper.SKF_EnumApplication SKF_EnumApplication = (SKFHelper.SKF_EnumApplication)LibraryHelper.Invoke("SKF_EnumApplication", typeof(SKFHelper.SKF_EnumApplication));
                        IntPtr ptrSize1 = IntPtr.Zero;
                        iRes = SKF_EnumApplication(phDev, null, out ptrSize1);//pszAppName buffer为null获取大小
                        if (iRes == 0)
                        {
                            StringBuilder pszAppName = new StringBuilder((int)ptrSize1);
                            iRes = SKF_EnumApplication(phDev, pszAppName, out ptrSize1);//pszAppName buffer非null获取数据
                            if (iRes == 0)
                            {
                                IntPtr phApplication = IntPtr.Zero;
                                SKFHelper.SKF_OpenApplication SKF_OpenApplication = (SKFHelper.SKF_OpenApplication)LibraryHelper.Invoke("SKF_OpenApplication", typeof(SKFHelper.SKF_OpenApplication));
                                iRes = SKF_OpenApplication(phDev, pszAppName.ToString(), out phApplication);
                                if (iRes == 0)
                                {
                                    SKFHelper.SKF_VerifyPIN SKF_VerifyPIN = (SKFHelper.SKF_VerifyPIN)LibraryHelper.Invoke("SKF_VerifyPIN", typeof(SKFHelper.SKF_VerifyPIN));
                                    int RetryCount = 0;
                                    // szPIN defaults to the empty string, so a caller has to pass
                                    // the device PIN for the steps after this to run.
                                    iRes = SKF_VerifyPIN(phApplication, 1, szPIN, out RetryCount);//验证pin码
                                    if (iRes == 0)
                                    {
                                        IntPtr phContainer = IntPtr.Zero;
                                        SKFHelper.SKF_CreateContainer SKF_CreateContainer = (SKFHelper.SKF_CreateContainer)LibraryHelper.Invoke("SKF_CreateContainer", typeof(SKFHelper.SKF_CreateContainer));
                                        // The SKF container name comes from the container
                                        // parameter.
                                        iRes = SKF_CreateContainer(phApplication, container, out phContainer);//创建容器
                                        if (iRes == 0)
                                        {
                                            SKFHelper.SKF_GenECCKeyPair SKF_GenECCKeyPair = (SKFHelper.SKF_GenECCKeyPair)LibraryHelper.Invoke("SKF_GenECCKeyPair", typeof(SKFHelper.SKF_GenECCKeyPair));//产生Ecc密钥对保存在加密设备内部
                                            Byte[] accBlobs = new Byte[256];
                                            // The first key pair goes into accBlobs, and the
                                            // second generation below runs only if this one
                                            // returned 0.
                                            iRes = SKF_GenECCKeyPair(phContainer, 0x00020100, accBlobs);
                                            if (iRes == 0)
                                            {
                                                Byte[] pBlob = new Byte[256];
                                                iRes = SKF_GenECCKeyPair(phContainer, 0x00020100, pBlob);
                                                if (iRes == 0)
                                                {
                                                    SKFHelper.Struct_ECCPUBLICKEYBLOB pks = new SKFHelper.Struct_ECCPUBLICKEYBLOB();
                                                    pks.BitLen = 64;
                                                    // X and Y are read at offsets 36 and 100, the
                                                    // right-hand 32 bytes of two 64-byte fields after a
                                                    // 4-byte length.
                                                    pks.XCoordinate = pBlob.Skip(36).Take(32).ToArray();
                                                    pks.YCoordinate = pBlob.Skip(100).Take(32).ToArray();
                                                    string publicKey = new StringBuilder().Append("04").Append(Hex.ToHexString(pks.XCoordinate)).Append(Hex.ToHexString(pks.YCoordinate)).ToString();

                                                    // Reads the shared static subjectDN, which an
                                                    // earlier TW call may have set to "CN=twca".
                                                    X509Name subject = new X509Name(subjectDN);
                                                    Asn1EncodableVector publicKeyInfo = new Asn1EncodableVector();
                                                    DerObjectIdentifier ai1 = new DerObjectIdentifier("1.2.840.10045.2.1");
                                                    DerObjectIdentifier ai2 = new DerObjectIdentifier("1.2.156.10197.1.301");
                                                    DerSequence algorithm = new DerSequence(ai1, ai2);
                                                    DerBitString value = new DerBitString(Org.BouncyCastle.Utilities.Encoders.Hex.Decode(publicKey));
                                                    publicKeyInfo.Add(algorithm);
                                                    publicKeyInfo.Add(value);
                                                    Asn1EncodableVector TlistTemp = new Asn1EncodableVector(new DerInteger(0), subject, new DerSequence(publicKeyInfo));
                                                    #region 签名者证书
                                                    if (certType == 2)
                                                    {
                                                        Asn1EncodableVector p10Attribute = new Asn1EncodableVector();
                                                        Asn1EncodableVector pass = new Asn1EncodableVector();
                                                        pass.Add(PkcsObjectIdentifiers.Pkcs9AtChallengePassword);
                                                        pass.Add(new DerPrintableString(Encoding.UTF8.GetBytes("111111")));
                                                        Asn1EncodableVector exReq = new Asn1EncodableVector();
                                                        exReq.Add(new DerObjectIdentifier("1.2.840.113549.1.9.63"));
                                                        Asn1EncodableVector attrValue = new Asn1EncodableVector();
                                                        SKFHelper.Struct_ECCPUBLICKEYBLOB po;
                                                        po = new SKFHelper.Struct_ECCPUBLICKEYBLOB();
                                                        po.BitLen = 64;
                                                        // The attribute coordinates are read from pBlob with
                                                        // the same offsets, so the attribute carries the
                                                        // same point as the request key.
                                                        po.XCoordinate = pBlob.Skip(36).Take(32).ToArray();
                                                        po.YCoordinate = pBlob.Skip(100).Take(32).ToArray();
                                                        byte[] blobHeader = new byte[] { 0, 180, 0, 0, 0, 1, 0, 0 };
                                                        byte[] zeroPad = new byte[32];
                                                        // A fixed 8-byte header, X, 32 zero bytes, Y and 32
                                                        // zero bytes make a 136-byte value, the same layout
                                                        // GetSM2CFCAP10 uses.
                                                        byte[] exchKeyBlob = blobHeader.Concat(po.XCoordinate).Concat(zeroPad).Concat(po.YCoordinate).Concat(zeroPad).ToArray();
                                                        DerOctetString exchKey = new DerOctetString(exchKeyBlob);
                                                        attrValue.Add(new DerInteger(1));
                                                        attrValue.Add(exchKey);
                                                        DerOctetString attrValue2 = new DerOctetString(new DerSequence(attrValue).GetEncoded());
                                                        exReq.Add(attrValue2);
                                                        p10Attribute.Add(new DerSequence(pass));
                                                        p10Attribute.Add(new DerSequence(exReq));
                                                        // Implicit [0] tagging adds the attributes as the
                                                        // fourth element of the info.
                                                        TlistTemp.AddOptionalTagged(false, 0, new DerSequence(p10Attribute));
                                                    }
                                                    #endregion
                                                    SKFHelper.SKF_DigestInit SKF_DigestInit = (SKFHelper.SKF_DigestInit)LibraryHelper.Invoke("SKF_DigestInit", typeof(SKFHelper.SKF_DigestInit));
                                                    string id = "1234567812345678";
                                                    IntPtr phHash = IntPtr.Zero;
                                                    // The digest is bound to pBlob's public key and the
                                                    // 16-character ID, so verification must use the same
                                                    // key and ID.
                                                    iRes = SKF_DigestInit(phDev, 1, pBlob, id, id.Length, out phHash);
                                                    // Encoded after the attributes are added, so the
                                                    // digest covers the same info that is placed in the
                                                    // output.
                                                    byte[] aoDER = new DerSequence(TlistTemp).GetDerEncoded();
                                                    SKFHelper.SKF_Digest SKF_Digest = (SKFHelper.SKF_Digest)LibraryHelper.Invoke("SKF_Digest", typeof(SKFHelper.SKF_Digest));
                                                    int Len = 32;
                                                    Byte[] digest = new Byte[Len];
                                                    // Len starts at 32, the SM3 output size, and digest
                                                    // is a 32-byte buffer for the result.
                                                    iRes = SKF_Digest(phHash, aoDER, aoDER.Length, digest, ref Len);

                                                    SKFHelper.Struct_ECCSIGNATUREBLOB signBlob;
                                                    signBlob = new SKFHelper.Struct_ECCSIGNATUREBLOB();
                                                    Byte[] signBlob2 = new Byte[128];
                                                    SKFHelper.SKF_ECCSignData SKF_ECCSignData = (SKFHelper.SKF_ECCSignData)LibraryHelper.Invoke("SKF_ECCSignData", typeof(SKFHelper.SKF_ECCSignData));
                                                    // The 32-byte digest is signed by the key in
                                                    // phContainer; r and s come back in 64-byte fields
                                                    // of the 128-byte buffer.
                                                    iRes = SKF_ECCSignData(phContainer, digest, 32, signBlob2);
                                                    // r starts at offset 32 and s at 96, the right-hand
                                                    // 32 bytes of each field.
                                                    signBlob.r = signBlob2.Skip(32).Take(32).ToArray();
                                                    signBlob.s = signBlob2.Skip(96).Take(32).ToArray();
                                                    AlgorithmIdentifier algorithm2 = new AlgorithmIdentifier(GMObjectIdentifiers.sm2sign_with_sm3);
                                                    DerSequence bitString = new DerSequence(new DerInteger(new BigInteger(1, signBlob.r)), new DerInteger(new BigInteger(1, signBlob.s)));
                                                    DerBitString result = new DerBitString(bitString);
                                                    // The outer sequence is info, the sm2sign-with-sm3
                                                    // identifier and the bit-string-wrapped (r, s)
                                                    // sequence.
                                                    rtnBase64P10 = Convert.ToBase64String((new DerSequence(new DerSequence(TlistTemp), algorithm2, result)).GetEncoded());
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        SKFHelper.SKF_DisConnectDev SKF_DisConnectDev = (SKFHelper.SKF_DisConnectDev)LibraryHelper.Invoke("SKF_DisConnectDev", typeof(SKFHelper.SKF_DisConnectDev));
                        // Runs after every successful connect, whether or not the later steps
                        // succeeded; the status is then logged.
                        iRes = SKF_DisConnectDev(phDev);
                        LogHelper.ShowMsg("SKF_DisConnectDev-status:" + iRes);
                    }

                }
                
            }
            catch (Exception ex)
            {
                // Exceptions are logged with the method name, and the caller gets the empty string
                // unless the final assignment had already run.
                LogHelper.ShowMsg("GetSKFCFCAP10:" + ex); 

            }
            return rtnBase64P10;
        }
    }
}
