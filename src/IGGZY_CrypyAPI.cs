/*
 * Declares the dispatch interface for the GGZY control, the larger of the two script interfaces.
 * Beyond the CSJ members it adds signing-certificate selection, exchange-certificate input, the
 * JTT, SL and symmetric file routines, wrapped-key lookup per file, public-key export and PIN
 * checking.
 */
using System.Runtime.InteropServices;

namespace SyteTro
{
    /// <summary>
    /// GGZY_CrypyAPI 的脚本调用接口（IDispatch）
    /// </summary>
    [Guid("8198E6CB-75AA-4F7E-9ADF-B65E3AC48D1B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IGGZY_CrypyAPI
    {
        CertificateX SelectEncCertificate();
        CertificateX SelectSignCertificate();
        string GGZY_GetKeySN();
        string GGZY_ParseCert(string sCert, int nType);
        void GGZY_SetCertType(int nCertType);
        /// <summary>
        /// The tests call this in the same way as GGZY_SetCertType, where a value of 1 selects the
        /// encryption certificate again.
        /// </summary>
        void GGZY_SerCertType(int nCertType);
        void GGZY_PutExchCert(string sCert);
        bool GGZY_EncryptFile(string sSrcFileName, string sDstFileName);
        bool GGZY_DecryptFile(string sSrcFileName, string sDstFileName);
        string GGZY_EncryptStr(string sData);
        string GGZY_DecryptStr(string sData);
        string GGZY_ComputeHash(string sFilePath);
        bool GGZY_PKCS1(string sData);
        string GGZY_GetSignCert();
        string GGZY_GetSignData();
        int GGZY_GetLastError();
        string GGZY_FormatError(int dwErr);
        int GGZY_GetCAType();
        string GGZY_EncryptSessionKey(string sData, string sCert, int nCAType);
        string GGZY_GetVersion();
        bool GGZY_EncryptFileBySessionKey(string sSrcFileName, string sDstFileName);
        string GGZY_GetSessionKey();
        bool GGZY_EncryptFileByJTT(string sSrcFileName, string sDstFileName);
        /// <summary>
        /// sSessionKey is the Base64 wrapped key that GGZY_GetFileSessionKey returns for the
        /// encrypted file. The tests show that a key taken from a different file makes this return
        /// false.
        /// </summary>
        bool GGZY_DecryptFileByJTT(string sSrcFileName, string sDstFileName, string sSessionKey);
        bool GGZY_EncryptFileBySL(string sSrcFileName, string sDstFileName, string sCert);
        bool GGZY_DecryptFileBySL(string sSrcFileName, string sDstFileName);
        string GGZY_GetFileSessionKey(string sDstFileName);
        string GGZY_GetPublicKey();
        string GGZY_VerifyPIN(string szPIN);
        /// <summary>
        /// sKey is the Base64 form of the unwrapped 16-byte key, not the wrapped one.
        /// </summary>
        bool GGZY_SymmetricDecryptFile(string sSrcFileName, string sDstFileName, string sKey);
    }
}
