/*
 * Builds private-key blobs and imports certificates and key pairs into two kinds of store: an SKF
 * device reached through a driver library loaded from a path, and a CryptoAPI provider container.
 * Both import methods decode base64 and ASN.1 input with BouncyCastle and turn fixed-layout
 * structs into bytes through StructToBytes. On any failed step or exception they log through
 * LogHelper and return false. The CryptoAPI path picks one of three blob builders by key length:
 * SM2 for 256, a DER-wrapped form for 2048 and above, and a 1024-bit RSA blob whose 3DES key is
 * first decrypted with the container's exchange key.
 */
using System.Runtime.InteropServices;
using System;
using System.Windows.Forms;
using System.Text;
using System.Linq;
using Org.BouncyCastle.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Asn1.Pkcs;


namespace SyteTro
{
    /// <summary>
    /// 证书导入工具方法
    /// </summary>
    public class InstallCertHelper
    {
        /// <summary>
        /// Copies a struct's unmanaged layout into a managed array by marshalling it into a
        /// temporary HGlobal buffer sized by Marshal.SizeOf, then freeing that buffer. With Pack =
        /// 1 there is no padding, so PUBLICKEYSTRUC yields 8 bytes and RSAPUBKEY 12. An IntPtr
        /// field contributes the address itself (4 or 8 bytes by process bitness), not the data it
        /// points to.
        /// </summary>
        private static byte[] StructToBytes(object structObj)
        {
            int iDataSize = Marshal.SizeOf(structObj);
            byte[] bDataBuffer = new byte[iDataSize];
            IntPtr pDataBuffer = Marshal.AllocHGlobal(iDataSize);
            // false because the buffer is freshly allocated and holds no earlier structure to
            // release.
            Marshal.StructureToPtr(structObj, pDataBuffer, false);
            Marshal.Copy(pDataBuffer, bDataBuffer, 0, iDataSize);
            Marshal.FreeHGlobal(pDataBuffer);
            return bDataBuffer; 
        }

        /// <summary>
        /// 不信任CA导入
        /// </summary>
        private static bool ImportTWCert(string skfPath, string szContainerName, string szPIN, TWDataModel dataModel)
        {
            // Stays false unless every SKF call, down to the encryption certificate import,
            // returns 0.
            bool rv = false;
            try
            {

                TWUserInfoModel certInfo = dataModel.certInfo;
                // Thirty-two zero bytes, used to left-pad 32-byte key values to the 64-byte fields
                // of the SKF blobs.
                byte[] zeroPad = new byte[32];
                // 解析base64的数字信封
                byte[] bytes = System.Convert.FromBase64String(certInfo.sm2EnvelopedKey);
                // The envelope is read as a DER sequence: element 1 is the ECC cipher blob,
                // element 2 the public key bit string and element 3 the encrypted private key bit
                // string; element 0 is not used.
                Org.BouncyCastle.Asn1.Asn1Sequence seq = Org.BouncyCastle.Asn1.Asn1Sequence.GetInstance(bytes);
                byte[] cipherBlobDer = seq[1].GetEncoded();

                // The cipher blob is itself a sequence read as X integer, Y integer, hash octet
                // string and cipher octet string, in that order.
                Org.BouncyCastle.Asn1.Asn1Sequence point = Org.BouncyCastle.Asn1.Asn1Sequence.GetInstance(cipherBlobDer);
                // ECCCipherBlob - 转16进制数组
                byte[] xCoordinateBytes = ((Org.BouncyCastle.Asn1.DerInteger)point[0]).Value.ToByteArray();
                // ToByteArray is big-endian and may carry a leading zero sign byte, so the hex is
                // left-padded to 128 digits, which is 64 bytes. A 33-byte value gives 66 digits,
                // gets 62 zeros in front and decodes to 64 bytes with the value in the last 33. A
                // value longer than 64 bytes is not shortened.
                string pointX = Hex.ToHexString(xCoordinateBytes).PadLeft(128, '0');
                xCoordinateBytes = Hex.Decode(pointX);
                byte[] yCoordinateBytes = ((Org.BouncyCastle.Asn1.DerInteger)point[1]).Value.ToByteArray();
                string pointY = Hex.ToHexString(yCoordinateBytes).PadLeft(128, '0');
                yCoordinateBytes = Hex.Decode(pointY);
                //HASH值
                byte[] hashByte = ((Asn1OctetString)point[2]).GetOctets();
                //密文
                byte[] cipherTextByte = ((Asn1OctetString)point[3]).GetOctets();
                int cipherTextLen = cipherTextByte.Length;
                // The cipher text is right-padded with zeros to 256 bytes (512 hex digits), while
                // CipherLen keeps the real length. A 16-byte cipher gives 32 digits, then 480 zero
                // digits, so 240 trailing zero bytes.
                string cipherHex = Hex.ToHexString(cipherTextByte).PadRight(512, '0');
                cipherTextByte = Hex.Decode(cipherHex);

                SKFHelper.Struct_ECCCIPHERBLOB ecc_cipherBlob = new SKFHelper.Struct_ECCCIPHERBLOB();
                ecc_cipherBlob.XCoordinate = xCoordinateBytes;
                ecc_cipherBlob.YCoordinate = yCoordinateBytes;
                ecc_cipherBlob.HASH = hashByte;
                ecc_cipherBlob.Cipher = cipherTextByte;
                 ecc_cipherBlob.CipherLen = cipherTextLen;
                //BitString
                byte[] encPublicKeyBytes = ((Org.BouncyCastle.Asn1.DerBitString)seq[2]).GetOctets();
                // The raw public key is split by position: byte 0 is skipped, bytes 1–32 become X
                // and bytes 33–64 become Y. Each gets 32 zero bytes in front to fill a 64-byte
                // field.
                SKFHelper.Struct_ECCPUBLICKEYBLOB2 pbKey2 = new SKFHelper.Struct_ECCPUBLICKEYBLOB2();
                pbKey2.BitLen = 256;
                pbKey2.XCoordinate = zeroPad.Concat(encPublicKeyBytes.Skip(1).Take(32)).ToArray();
                pbKey2.YCoordinate = zeroPad.Concat(encPublicKeyBytes.Skip(33).Take(32)).ToArray();





                // The encrypted private key bit string contents, left-padded with 32 zero bytes
                // like the coordinates.
                byte[] encPrivateKeyBytes = zeroPad.Concat(((Org.BouncyCastle.Asn1.DerBitString)seq[3]).GetOctets()).ToArray();

                // Each SKF function is resolved by name from the library at skfPath and cast to a
                // delegate type declared in SKFHelper.
                NotHostingDLLHandler dllHandler = new NotHostingDLLHandler(skfPath);
                SKFHelper.SKF_EnumDev enumDev = (SKFHelper.SKF_EnumDev)dllHandler.Invoke("SKF_EnumDev", typeof(SKFHelper.SKF_EnumDev));
                IntPtr pszNameList = IntPtr.Zero;//此变量存储返回的字符串地址 
                // Size-then-fill pattern: the first call with a null buffer reports the needed
                // length through the out value, which becomes the StringBuilder capacity for the
                // second call that fills in the names.
                int retVal = enumDev(true, null, out pszNameList);
                if (retVal == 0)
                {
                    StringBuilder nameList = new StringBuilder((int)pszNameList);
                    enumDev(true, nameList, out pszNameList);
                    // The buffer text is used directly as the device to connect; the name list is
                    // not split here.
                    string devName = nameList.ToString();
                    SKFHelper.SKF_ConnectDev connectDev = (SKFHelper.SKF_ConnectDev)dllHandler.Invoke("SKF_ConnectDev", typeof(SKFHelper.SKF_ConnectDev));
                    IntPtr phDev = IntPtr.Zero;
                    retVal = connectDev(devName, out phDev);
                    if (retVal == 0)
                    {
                        SKFHelper.SKF_EnumApplication enumApplication = (SKFHelper.SKF_EnumApplication)dllHandler.Invoke("SKF_EnumApplication", typeof(SKFHelper.SKF_EnumApplication));
                        IntPtr pszAppNameList = IntPtr.Zero;//此变量存储返回的字符串地址 
                        // Same size-then-fill pattern for applications; the resulting text is
                        // opened as one application name.
                        retVal = enumApplication(phDev, null, out pszAppNameList);
                        if (retVal == 0)
                        {
                            StringBuilder appName = new StringBuilder((int)pszAppNameList);
                            retVal = enumApplication(phDev, appName, out pszAppNameList);

                            if (retVal == 0)
                            {
                                IntPtr phApp = IntPtr.Zero;

                                SKFHelper.SKF_OpenApplication openApp = (SKFHelper.SKF_OpenApplication)dllHandler.Invoke("SKF_OpenApplication", typeof(SKFHelper.SKF_OpenApplication));
                                retVal = openApp(phDev, appName.ToString(), out phApp);
                                if (retVal == 0)
                                {
                                    SKFHelper.SKF_OpenContainer openContainer = (SKFHelper.SKF_OpenContainer)dllHandler.Invoke("SKF_OpenContainer", typeof(SKFHelper.SKF_OpenContainer));
                                    IntPtr phContainer = IntPtr.Zero;
                                    // The container named by the caller is opened here, not
                                    // created.
                                    retVal = openContainer(phApp, szContainerName, out phContainer);
                                    if (retVal == 0)
                                    {
                                        SKFHelper.SKF_VerifyPIN verifyPIN = (SKFHelper.SKF_VerifyPIN)dllHandler.Invoke("SKF_VerifyPIN", typeof(SKFHelper.SKF_VerifyPIN));
                                        int lpRetryCount = 0;
                                        // The PIN is verified on the application handle before any
                                        // write, and the imports run only when it returns 0.
                                        retVal = verifyPIN(phApp, 1, szPIN, out lpRetryCount);
                                        if (retVal == 0)
                                        {
                                            byte[] bytes_cer = System.Convert.FromBase64String(certInfo.signCertBuf);
                                            SKFHelper.SKF_ImportCertificate importCertificate = (SKFHelper.SKF_ImportCertificate)dllHandler.Invoke("SKF_ImportCertificate", typeof(SKFHelper.SKF_ImportCertificate));
                                            // The boolean selects which certificate slot is
                                            // written: true with signCertBuf here, false with
                                            // encCertBuf further down; the log line labels the
                                            // true case as the sign certificate.
                                            retVal = importCertificate(phContainer, true, bytes_cer, bytes_cer.Length);
                                            Console.WriteLine("SKF_ImportSignCertificate:" + retVal);
                                            if (retVal == 0)
                                            {
                                                SKFHelper.SKF_ImportECCKeyPair importECCKeyPair = (SKFHelper.SKF_ImportECCKeyPair)dllHandler.Invoke("SKF_ImportECCKeyPair", typeof(SKFHelper.SKF_ImportECCKeyPair));
                                                // Order is sign certificate, then enveloped key
                                                // pair, then encryption certificate, and each step
                                                // runs only if the previous one returned 0. The
                                                // envelope bundles the padded encrypted private key,
                                                // the padded public key and the cipher blob, with
                                                // Version 1 and ulBits 256.
                                                byte[] bytes_env = StructToBytes(new SKFHelper.Struct_ENVELOPEDKEYBLOB() { Version = 0x01, ulSymmAlgID = 0x00000401, ulBits = 256, cbEncryptedPriKey = encPrivateKeyBytes, PubKey = pbKey2, ECCCipherBlob = ecc_cipherBlob });

                                                retVal = importECCKeyPair(phContainer, bytes_env);

                                                if (retVal == 0)
                                                {
                                                    bytes_cer = System.Convert.FromBase64String(certInfo.encCertBuf);
                                                    retVal = importCertificate(phContainer, false, bytes_cer, bytes_cer.Length);

                                                    if (retVal == 0)
                                                    {
                                                        rv = true;
                                                    }
                                                }

                                            }
                                        }
                                    }
                                }


                            }
                        }

                    }

                }


            }
            catch (Exception ex)
            {
                // Bad base64, ASN.1 elements of an unexpected type (failed casts) or a missing
                // export all end here: the exception is logged and false is returned.
                LogHelper.ShowMsg("ImportTWCert:" + ex);
            }

            return rv;
        }


        /// <summary>
        /// Decodes base64 to a DER sequence and returns its element 1 as an octet string. It throws
        /// if that element is missing or of another type; callers catch this in their own try
        /// blocks.
        /// </summary>
        private static Org.BouncyCastle.Asn1.DerOctetString GetKeyDerOctetString(string key)
        {
           

            byte[] keyBytes = Convert.FromBase64String(key);
            Asn1Sequence seq = Asn1Sequence.GetInstance(keyBytes);
           
            return (Org.BouncyCastle.Asn1.DerOctetString)seq[1];
        }

        /// <summary>
        /// 获得SM2 私钥信息
        /// </summary>
        /// <param name="encryptCert_PrivateData"></param>
        /// <returns></returns>
        private static byte[] GetSM2PRIVATEKEYBLOB(string encryptCert_PrivateData)
        {
            // Expected layout: a 16-character decimal length at chars 64–79, with the payload
            // starting at char 80. For "0000000000000120", 120 characters are taken from index 80.
            // Commas are removed before base64 decoding.
            int labelLength1 = int.Parse(encryptCert_PrivateData.Substring(64, 16));
            string label1 = encryptCert_PrivateData.Substring(80, labelLength1);
            label1 = label1.Replace(",", "");

            byte[] key = GetKeyDerOctetString(label1).GetOctets();
            int key_length = key.Length;
            // The key bytes are copied to CoTaskMem and only the address goes into the blob, so
            // this memory must still be allocated when CryptImportKey reads it; this method does
            // not free it.
            IntPtr ptr = Marshal.AllocCoTaskMem(Marshal.SizeOf(key_length) * key.Length);
            Marshal.Copy(key, 0, ptr, key.Length);

            byte[] publickeystruc = StructToBytes(new PUBLICKEYSTRUC
            {
                bType = 0x07,
                bVersion = 0x02,
                reserved = 0x0001,
                aiKeyAlg = CryptoAPIHelper.CALG_SM2_KEYX
            });
            // The bit length comes from the byte count (32 bytes gives 256). The result is the
            // 8-byte header followed by AlgID, bit length and pointer.
            byte[] sm2privatekeyblob = StructToBytes(new SM2PRIVATEKEYBLOB { AlgID = CryptoAPIHelper.CALG_SM2_KEYX, EncryptedPrivateKeyBitLen = (uint)key.Length * 8, EncryptedPrivateKey = ptr });

          
            byte[] privateData = publickeystruc.Concat( sm2privatekeyblob).ToArray();
            return privateData;
        }

        /// <summary>
        /// 获得RSA 私钥信息
        /// SM2PrivateKeyBlob2 -> PublicKeyStruc + RSAPrivateKeyBlob
        /// RSAPrivateKeyBlob -> RSAPUBLICKEYBLOB类型 + RSAPrivateKeyBlob
        /// RSAPritvateKeyBlob -> RsaPrivateKeyStructure
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private static byte[] GetRSAPRIVATEKEYBLOB(string encryptedPrivateKey, byte[] key)
        {

            // Fixed key size; every field width below is derived from it.
            int bitlen = 1024;
            Org.BouncyCastle.Asn1.DerOctetString label = GetKeyDerOctetString(encryptedPrivateKey);
            byte[] encryptedPrivateData = label.GetOctets();

            // 使用对称密钥解密
            byte[] privateData = DesCrypto.Decrypt3Des(encryptedPrivateData, key, CipherMode.ECB, "12345678", PaddingMode.None);
            // The last byte gives the padding length: if it is 0x08, eight bytes are cut from the
            // end.
            int sepLen = privateData[privateData.Length - 1];
            privateData = privateData.Take(privateData.Length - sepLen).ToArray();

            // 生成最终的RSA私钥数据结构
            RsaPrivateKeyStructure rsaPrivateKeyStructure = RsaPrivateKeyStructure.GetInstance(privateData);
            // Each integer is written as fixed-width unsigned big-endian, then reversed to the
            // little-endian order CryptoAPI blobs use. Modulus and private exponent take 128
            // bytes, the five CRT values 64 each. AsUnsignedByteArray throws if a value does not
            // fit its width.
            byte[] modulus = BigIntegers.AsUnsignedByteArray(bitlen / 8, rsaPrivateKeyStructure.Modulus); Array.Reverse(modulus);
            byte[] prime1 = BigIntegers.AsUnsignedByteArray(bitlen / 16, rsaPrivateKeyStructure.Prime1); Array.Reverse(prime1);
            byte[] prime2 = BigIntegers.AsUnsignedByteArray(bitlen / 16, rsaPrivateKeyStructure.Prime2); Array.Reverse(prime2);
            byte[] exponent1 = BigIntegers.AsUnsignedByteArray(bitlen / 16, rsaPrivateKeyStructure.Exponent1); Array.Reverse(exponent1);
            byte[] exponent2 = BigIntegers.AsUnsignedByteArray(bitlen / 16, rsaPrivateKeyStructure.Exponent2); Array.Reverse(exponent2);
            byte[] coefficient = BigIntegers.AsUnsignedByteArray(bitlen / 16, rsaPrivateKeyStructure.Coefficient); Array.Reverse(coefficient);
            byte[] privateExponent = BigIntegers.AsUnsignedByteArray(bitlen / 8, rsaPrivateKeyStructure.PrivateExponent); Array.Reverse(privateExponent);


            PUBLICKEYSTRUC publickeystruc = new PUBLICKEYSTRUC();
            publickeystruc.bType = 0x07;
            publickeystruc.bVersion = 0x02;
            // Reserved is 0 in this blob, while the SM2 and 2048-bit builders set it to 1.
            publickeystruc.reserved = 0x0000;
            publickeystruc.aiKeyAlg = 0x0000A400;
            RSAPUBKEY rsapubkey = new RSAPUBKEY();
            rsapubkey.magic = 0x32415352;
            rsapubkey.bitlen = (uint)bitlen;
            // The public exponent is fixed at 65537 rather than read from the parsed structure.
            rsapubkey.pubexp = 0x00010001;

            byte[] publicDatastruc = StructToBytes(publickeystruc);
            byte[] publicDatarsap = StructToBytes(rsapubkey);
            // Concatenation order defines the layout: 8-byte header + 12-byte RSAPUBKEY + 128 +
            // 5×64 + 128 = 596 bytes.
            byte[] privateData2 = publicDatastruc.Concat(publicDatarsap).
                                 Concat(modulus).
                                 Concat(prime1).
                                 Concat(prime2).
                                 Concat(exponent1).
                                 Concat(exponent2).
                                 Concat(coefficient).
                                 Concat(privateExponent).
                                 ToArray();

            return privateData2;
        }
        /// <summary>
        /// RSA2048证书 解析 数字
        /// </summary>
        /// <param name="encryptCert_PrivateData"></param>
        /// <returns></returns>
        private static byte[] GetRSA2PRIVATEKEYBLOB(string encryptCert_PrivateData)
        {
            int bitlen = 2048;

            // Two-label layout: the first 16-character length is at chars 48–63 and label1 starts
            // at 64. The second length follows label1 directly. With L1 = 100, label1 spans
            // 64–163, length2 sits at 164–179 and label2 starts at 180.
            int labelLength1 = int.Parse(encryptCert_PrivateData.Substring(48, 16));
            string label1 = encryptCert_PrivateData.Substring(64, labelLength1);
            int labelLength2 = int.Parse(encryptCert_PrivateData.Substring(64 + labelLength1, 16));
            string label2 = encryptCert_PrivateData.Substring(64 + labelLength1 + 16, labelLength2);

            label1 = label1.Replace(",", "");
            label2 = label2.Replace(",", "");

            DerInteger version = new DerInteger(1);
            DerObjectIdentifier rsaEncryption = new DerObjectIdentifier("1.2.840.113549.1.1.1");
            DerObjectIdentifier derObjectIdentifier = new DerObjectIdentifier("1.3.6.1.4.1.4929.1.7");
            DerOctetString label_p1 = GetKeyDerOctetString(label1);

            DerOctetString label_p2 = GetKeyDerOctetString(label2);


            // Wraps version 1, the rsaEncryption OID, a second OID and both octet strings in one
            // DER sequence. That encoding, not a CryptoAPI RSA layout, is what the blob points to.
            byte[] labelEncoder = new DerSequence(version, rsaEncryption, derObjectIdentifier, label_p1, label_p2).GetEncoded();
            int key_length = labelEncoder.Length;
            IntPtr ptr = Marshal.AllocCoTaskMem(Marshal.SizeOf(key_length) * labelEncoder.Length);
            Marshal.Copy(labelEncoder, 0, ptr, labelEncoder.Length);

            // 拼key
            byte[] publickeystruc = StructToBytes(new PUBLICKEYSTRUC
            {
                bType = 0x07,
                bVersion = 0x02,
                reserved = 0x0001,
                aiKeyAlg = 0x0000a400
            });

            // EVPPrivateKeyBitLen is given the byte length of the encoding. The pointer refers to
            // the CoTaskMem copy above, which must still exist at import time.
            byte[] rsaprivatekeyblob = StructToBytes(new RSAPRIVATEKEYBLOB { AlgID = 0x0000a400, BitLen = (uint)bitlen, EVPPrivateKeyBitLen = (uint)labelEncoder.Length, EVPPrivateKey = ptr });


            byte[] privateData = publickeystruc.Concat(rsaprivatekeyblob).ToArray();
            return privateData;
        }
        /// <summary>
        /// Attaches signCert to the container's existing signature key, then builds a private-key
        /// blob chosen by keyLength, imports it and attaches the encryption certificate to the
        /// imported key. It returns true only after that last CryptSetKeyParam succeeds.
        /// </summary>
        private static bool ImportCFCACert(int keyLength, string container, string provider, string signCert, string encryptCert_PublickeyCert, string encryptCert_PrivateData)
        {

            bool rv = false;
            try
            {
                IntPtr prov = IntPtr.Zero;
                if (!CryptoAPIHelper.CryptAcquireContext(ref prov, container, provider, CryptoAPIHelper.PROV_RSA_FULL, CryptoAPIHelper.CRYPT_VERIFYCONTEXT))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptAcquireContext");
                    return rv;
                }
                IntPtr hSignKey = IntPtr.Zero;
                if (!CryptoAPIHelper.CryptGetUserKey(prov, CryptoAPIHelper.AT_SIGNATURE, ref hSignKey))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptGetUserKey");
                    return rv;
                }
                //导入签名证书
                if (!CryptoAPIHelper.CryptSetKeyParam(hSignKey, CryptoAPIHelper.KP_CERTIFICATE, Convert.FromBase64String(signCert), 0))
                {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptSetKeyParam");
                }



                // 256 selects SM2 and 2048 or more selects the DER-wrapped form. Any other value,
                // such as 1024, 0 or a negative number, goes to the 1024-bit path.
                if (keyLength == 256)
                {
                    byte[] PRIVATEKEYBLOB = GetSM2PRIVATEKEYBLOB(encryptCert_PrivateData);

                    prov  = IntPtr.Zero;
                    if (!CryptoAPIHelper.CryptAcquireContext(ref prov, container, provider, CryptoAPIHelper.PROV_RSA_FULL, CryptoAPIHelper.CRYPT_VERIFYCONTEXT))
                    {
                        CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptAcquireContext");
                        return rv;
                    }

                    //导入私钥
                    IntPtr hKey = IntPtr.Zero;
                    // A failed import is logged but does not return; rv is still set only after
                    // CryptSetKeyParam succeeds on hKey.
                    if (!CryptoAPIHelper.CryptImportKey(prov, PRIVATEKEYBLOB, (uint)PRIVATEKEYBLOB.Length, IntPtr.Zero, 3, ref hKey))
                    {
                        CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptImportKey");
                    }
                    if (!CryptoAPIHelper.CryptSetKeyParam(hKey, CryptoAPIHelper.KP_CERTIFICATE, Convert.FromBase64String(encryptCert_PublickeyCert), 0))
                    {
                        CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptSetKeyParam");
                        return rv;
                    }
                    rv = true;

                }
                else
                {

                    // Same two-label layout as GetRSA2PRIVATEKEYBLOB. In the 1024-bit branch, key1
                    // is the wrapped 3DES key and key2 the encrypted private key.
                    int key1Length = int.Parse(encryptCert_PrivateData.Substring(48, 16));
                    string key1 = encryptCert_PrivateData.Substring(64, key1Length);


                    int key2Length = int.Parse(encryptCert_PrivateData.Substring(64 + key1Length, 16));
                    string key2 = encryptCert_PrivateData.Substring(64 + key1Length + 16, key2Length);

                    key1 = key1.Replace(",", "");
                    key2 = key2.Replace(",", "");
                    if (keyLength >= 2048)
                    {
                        byte[] PRIVATEKEYBLOB = GetRSA2PRIVATEKEYBLOB(encryptCert_PrivateData);

                        prov = IntPtr.Zero;
                        if (!CryptoAPIHelper.CryptAcquireContext(ref prov, container, provider, CryptoAPIHelper.PROV_RSA_FULL, CryptoAPIHelper.CRYPT_VERIFYCONTEXT))
                        {
                            CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptAcquireContext");
                            return rv;
                        }

                        //导入私钥  
                        IntPtr hKey = IntPtr.Zero;
                        if (!CryptoAPIHelper.CryptImportKey(prov, PRIVATEKEYBLOB, (uint)PRIVATEKEYBLOB.Length, IntPtr.Zero, 3, ref hKey))
                        {
                            CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptImportKey");
                        }
                        if (!CryptoAPIHelper.CryptSetKeyParam(hKey, CryptoAPIHelper.KP_CERTIFICATE, Convert.FromBase64String(encryptCert_PublickeyCert), 0))
                        {
                            CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptSetKeyParam");
                            return rv;
                        }
                        rv = true;
                    }
                    else
                    {
                        prov = IntPtr.Zero;
                        if (!CryptoAPIHelper.CryptAcquireContext(ref prov, container, provider, CryptoAPIHelper.PROV_RSA_FULL, CryptoAPIHelper.CRYPT_VERIFYCONTEXT))
                        {
                            CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptAcquireContext");
                            return rv;
                        }
                        hSignKey = IntPtr.Zero;
                        // The container's exchange key decrypts the wrapped 3DES key.
                        if (!CryptoAPIHelper.CryptGetUserKey(prov, CryptoAPIHelper.AT_KEYEXCHANGE, ref hSignKey))
                        {
                            CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptGetUserKey");
                            return rv;
                        }
                        // On input this is the ciphertext length of 128 bytes, one 1024-bit block;
                        // on output it is the plaintext length.
                        uint dataLen = 128;
                        byte[] key1_bytes = Convert.FromBase64String(key1);
                        // CryptDecrypt works on little-endian data, so the decoded big-endian
                        // bytes are reversed first.
                        Array.Reverse(key1_bytes);
                       if (!CryptoAPIHelper.CryptDecrypt(hSignKey, IntPtr.Zero, true, 0, key1_bytes, ref dataLen))
                        {
                            CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptDecrypt");

                            return rv;
                        }
                        // Only the first dataLen bytes hold the decrypted key; the rest of the
                        // buffer is discarded.
                        byte[] key = key1_bytes.Take((int)dataLen).ToArray();


                        byte[] PRIVATEKEYBLOB = GetRSAPRIVATEKEYBLOB(key2, key);

                        //导入私钥

                        IntPtr hKey = IntPtr.Zero;
                        if (!CryptoAPIHelper.CryptImportKey(prov, PRIVATEKEYBLOB, (uint)PRIVATEKEYBLOB.Length, IntPtr.Zero, 3, ref hKey))
                        {
                            CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptImportKey");
                        }
                        if (!CryptoAPIHelper.CryptSetKeyParam(hKey, CryptoAPIHelper.KP_CERTIFICATE, Convert.FromBase64String(encryptCert_PublickeyCert), 0))
                        {
                            CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptSetKeyParam");
                            return rv;
                        }

                        rv = true;
                    }

                }


            }
            catch (Exception e)
            {
                // Any exception is logged with its text and false is returned.
                LogHelper.ShowMsg("ImportCFCACert:" + e);
            }

            return rv;

        }

        #region 结构体定义

        /// <summary>
        /// 公钥格式结构体
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PUBLICKEYSTRUC
        {
            /// <summary>
            /// With Pack = 1 this packs into 8 bytes; the MarshalAs attributes fix reserved at 2
            /// bytes and aiKeyAlg at 4.
            /// </summary>
            public byte bType;
            public byte bVersion;
            [MarshalAs(UnmanagedType.U2)]
            public UInt16 reserved;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 aiKeyAlg;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RSAPUBKEY
        {
            /// <summary>
            /// Three 4-byte values, 12 bytes, placed right after the header in the 1024-bit blob.
            /// </summary>
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 magic;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 bitlen;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 pubexp;
        }

        /// <summary>
        /// RSA Private Key Blob格式结构体
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RSAPRIVATEKEYBLOB
        {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 AlgID;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 BitLen;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 EVPPrivateKeyBitLen;
            /// <summary>
            /// Pointer-sized field holding the address of the DER encoding built by
            /// GetRSA2PRIVATEKEYBLOB.
            /// </summary>
            public IntPtr EVPPrivateKey;
        }

        /// <summary>
        /// RSAPRIVATEKEYBLOB
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct RSAPRIVATEKEYBLOB_MS
        {
            /// <summary>
            /// GetRSAPRIVATEKEYBLOB produces this field order by concatenating byte arrays, not by
            /// marshalling this struct.
            /// </summary>
            public PUBLICKEYSTRUC publickeystruc; 
            public RSAPUBKEY rsapubkey;
            public byte[] modulus;
            public byte[] prime1;
            public byte[] prime2;
            public byte[] exponent1;
            public byte[] exponent2;
            public byte[] coefficient;
            public byte[] privateExponent;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SM2PRIVATEKEYBLOB
        {
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 AlgID;
            [MarshalAs(UnmanagedType.U4)]
            public UInt32 EncryptedPrivateKeyBitLen;
            /// <summary>
            /// Holds the address of the CoTaskMem copy of the SM2 key bytes.
            /// </summary>
            public IntPtr EncryptedPrivateKey;
        }

        #endregion
    }
}
