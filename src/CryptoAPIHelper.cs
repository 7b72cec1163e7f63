/*
 * Declares Windows CryptoAPI constants, interop structures and advapi32 and crypt32 entry points,
 * including SM2 and SM3 algorithm IDs built the way CryptoAPI ALG_ID values are composed.
 * Algorithm IDs are ORs of a class field, a type field and a sub-ID. For example, CALG_SM2_SIGN is
 * 0x2000 | 0x1E00 | 0 = 0x3E00, and CALG_SM3 is 0x8000 | 0 | 15 = 0x800F. The class holds no
 * state. Its one method turns a Win32 error code into debug output.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;


namespace SyteTro
{
    public class CryptoAPIHelper
    {
        /// <summary>
        /// Provider type values passed as dwProvType to CryptAcquireContext.
        /// </summary>
        public const uint PROV_RSA_FULL = 1;
        public const uint PROV_RSA_SIG = 2;
        public const uint PROV_DSS = 3;
        public const uint PROV_FORTEZZA = 4;
        public const uint PROV_MS_EXCHANGE = 5;
        public const uint PROV_SSL = 6;
        public const uint PROV_RSA_SCHANNEL = 12;
        public const uint PROV_DSS_DH = 13;
        public const uint PROV_EC_ECDSA_SIG = 14;
        public const uint PROV_EC_ECNRA_SIG = 15;
        public const uint PROV_EC_ECDSA_FULL = 16;
        public const uint PROV_EC_ECNRA_FULL = 17;
        public const uint PROV_DH_SCHANNEL = 18;
        public const uint PROV_SPYRUS_LYNKS = 20;
        public const uint PROV_RNG = 21;
        public const uint PROV_INTEL_SEC = 22;
        /// <summary>
        /// Flags for CryptAcquireContext; VERIFYCONTEXT opens a provider without a key container.
        /// </summary>
        public const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
        public const uint CRYPT_NEWKEYSET = 0x00000008;
        public const uint CRYPT_DELETEKEYSET = 0x00000010;
        public const uint CRYPT_MACHINE_KEYSET = 0x00000020;
        public const uint CRYPT_SILENT = 0x00000040;
        /// <summary>
        /// Key specs used by CryptGetUserKey and CryptSignHash to pick the exchange or signature
        /// key pair.
        /// </summary>
        public const uint AT_KEYEXCHANGE = 1;
        public const uint AT_SIGNATURE = 2;
        // 公钥长度
        public const uint SM2_MAX_XCOORDINATE_BITS_LEN = 512;
        /// <summary>
        /// 512 bits is 64 bytes per coordinate, which is larger than the 32-byte arrays in
        /// Struct_SM2PUBLICKEYBLOB.
        /// </summary>
        public const uint SM2_MAX_YCOORDINATE_BITS_LEN = 512;
        public const uint SM2_MAX_MODULUS_BITS_LEN = 512;
        /// <summary>
        /// Class field shifted into bits 13 and up: 1&lt;&lt;13 = 0x2000.
        /// </summary>
        public const uint ALG_CLASS_SIGNATURE = 0x00001 << 13;
        /// <summary>
        /// 0x1E&lt;&lt;8 = 0x1E00.
        /// </summary>
        public const uint ALG_TYPE_SM2 = 0x000001E << 8;
        public const uint ALG_SID_SM2_ANY = 0;
        /// <summary>
        /// 5&lt;&lt;13 = 0xA000, so CALG_SM2_KEYX below is 0xA000 | 0x1E00 = 0xBE00.
        /// </summary>
        public const uint ALG_CLASS_KEY_EXCHANGE = 0x00005 << 13;

        /// <summary>
        /// 4&lt;&lt;13 = 0x8000, the same hash class as CALG_SHA1 (0x8004).
        /// </summary>
        public const uint ALG_CLASS_HASH = 0x00004 << 13;
        public const uint ALG_TYPE_ANY = 0;
        public const uint ALG_SID_SM3 = 15;

        public const uint CALG_SM2_SIGN = ALG_CLASS_SIGNATURE | ALG_TYPE_SM2 | ALG_SID_SM2_ANY;
        public const uint CALG_SM2_KEYX = ALG_CLASS_KEY_EXCHANGE | ALG_TYPE_SM2 | ALG_SID_SM2_ANY;
        public const uint CALG_SM3 = ALG_CLASS_HASH | ALG_TYPE_ANY | ALG_SID_SM3;
        public const uint KP_CERTIFICATE = 26;
        /// <summary>
        /// Blob type for CryptExportKey and CryptImportKey.
        /// </summary>
        public const uint PUBLICKEYBLOB = 0x6;
        public const uint CALG_SHA1 = 0x00008004;
        // 密钥位长在高16位
        public const uint ECC_256BIT_FLAG = 256 << 16;
        public const uint CRYPT_EXPORTABLE = 0x00000001;

        public enum RSA_KEY_EXPORTABLE_PFLAG : uint
        {
            /// <summary>
            /// 1024&lt;&lt;16 | 1 = 0x04000001 and 2048&lt;&lt;16 | 1 = 0x08000001, that is, the
            /// key length plus the exportable flag.
            /// </summary>
            RSA_1024BITKEY = (1024 << 16) | CRYPT_EXPORTABLE,
            RSA_2048BITKEY = (2048 << 16) | CRYPT_EXPORTABLE
        }

        /// <summary>
        /// CRYPT_KEY_SIGN_MESSAGE_PARA
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class PCRYPT_KEY_SIGN_MESSAGE_PARA
        {
            /// <summary>
            /// Declared as a class so it marshals by reference as the pointer
            /// CryptSignMessageWithKey expects; cbSize must hold the marshalled size of this
            /// structure.
            /// </summary>
            public uint cbSize;
            public uint dwMsgAndCertEncodingType;
            public IntPtr hCryptProv;
            public uint dwKeySpec;
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            public IntPtr pvHashAuxInfo;
            public CRYPT_ALGORITHM_IDENTIFIER PubKeyAlgorithm;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            /// <summary>
            /// The algorithm OID is marshalled as an ANSI string.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszObjId;
            public uint cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the failure code after a false return,
        /// and that code can be fed to showWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptAcquireContext(
            ref IntPtr hProv,
            string pszContainer,
            string pszProvider,
            uint dwProvType,
            uint dwFlags
        );

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptGenKey(
            IntPtr hProv,
            uint Algid,
            uint dwFlags,
            ref IntPtr phKey);


        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, Int32 dwFlags);

        /// <summary>
        /// dwDataLen is in/out: the buffer size on entry and the bytes written on return.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetProvParam(IntPtr hProv, Int32 dwParam, [In, Out] byte[] pbData, ref Int32 dwDataLen, Int32 dwFlags);

        /// <summary>
        /// Overload for string parameters, with the result copied into an ANSI StringBuilder whose
        /// capacity should match dwDataLen.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetProvParam(IntPtr hProv, Int32 dwParam, [MarshalAs(UnmanagedType.LPStr)]StringBuilder pbData, ref Int32 dwDataLen, Int32 dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetUserKey(IntPtr hProv, uint dwKeySpec, ref IntPtr phUserKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptImportKey(IntPtr hProv, byte[] pbData, UInt32 dwDataLen, IntPtr hPubKey, uint dwFlags, ref IntPtr phKey);

        /// <summary>
        /// pdwDataLen is in/out, carrying the buffer size in and the blob length out.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptExportKey(IntPtr hKey, IntPtr hExpKey, uint dwBlobType, uint dwFlags, [In, Out] byte[] pbData, ref uint pdwDataLen);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptCreateHash(
            IntPtr hProv,
            uint Algid,
            IntPtr hKey,
            uint dwFlags,
            ref IntPtr phHash
        );

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptHashData(
            IntPtr hHash,
            byte[] pbData,
            int dwDataLen,
            int dwFlags
        );

        /// <summary>
        /// pdwSigLen carries the pbSignature buffer size in and the signature length out.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptSignHash(
            IntPtr hHash,
            uint dwKeySpec,
          string szDescription,
            uint dwFlags,
            byte[] pbSignature,
            ref uint pdwSigLen
        );
        /// <summary>
        /// Binds explicitly to the ANSI export, so szDescription marshals as an ANSI string.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptSignHashA(
                IntPtr hHash,
                uint dwKeySpec,
              string szDescription,
                uint dwFlags,
                byte[] pbSignature,
                ref uint pdwSigLen
            );
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDestroyHash(
            IntPtr hHash
        );

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDestroyKey(IntPtr hKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptSetKeyParam(IntPtr hKey, uint dwParam, byte[] pbData, uint dwFlags);

        /// <summary>
        /// Decrypts pbData in place; pdwDataLen goes in as the ciphertext length and comes back as
        /// the plaintext length.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDecrypt(IntPtr hKey, IntPtr hHash, [MarshalAs(UnmanagedType.Bool)] bool Final, uint dwFlags, byte[] pbData, ref uint pdwDataLen);

        /// <summary>
        /// pcbSignedBlob is in/out for the size of the signed output buffer.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CryptSignMessageWithKey(
            PCRYPT_KEY_SIGN_MESSAGE_PARA pSignPara,
            byte[] pbToBeSigned,
            int cbToBeSigned,
            byte[] pbSignedBlob,
            ref int pcbSignedBlob
         );

        /// <summary>
        /// C# structs default to sequential layout, so this marshals as a 4-byte BitLen followed by
        /// two 32-byte arrays, 68 bytes in all.
        /// </summary>
        public struct Struct_SM2PUBLICKEYBLOB
        {
            public int BitLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] XCoordinate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] YCoordinate;
        }

        /// <summary>
        /// Win32Exception looks up the system message text for the code. Debug.WriteLine is
        /// compiled only when DEBUG is defined, so release builds print nothing.
        /// </summary>
        public static void showWin32Error(int errorcode, string method)
        {
            Debug.WriteLine(method);
            Win32Exception err = new Win32Exception(errorcode);
            Debug.WriteLine("Error code:" + err.NativeErrorCode.ToString());
            Debug.WriteLine("Error message: " + err.Message);
        }

    }  
}
