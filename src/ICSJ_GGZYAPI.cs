/*
 * Declares the dispatch interface through which page scripts call the CSJ control by member name,
 * with a fixed Guid identifying it to COM. Every member here also appears, with the same
 * signature, in IGGZY_CrypyAPI.
 */
using System.Runtime.InteropServices;

namespace SyteTro
{
    /// <summary>
    /// CSJ_GGZYAPI 的脚本调用接口（IDispatch）
    /// </summary>
    [Guid("A0D3CE61-C3D4-41A2-AFBB-E1B7EEFBFB32")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ICSJ_GGZYAPI
    {
        /// <summary>
        /// Returns the concrete CertificateX type rather than the ICertificateX interface.
        /// </summary>
        CertificateX SelectEncCertificate();
        string GGZY_GetKeySN();
        string GGZY_ParseCert(string sCert, int nType);
        void GGZY_SetCertType(int nCertType);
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
        /// <summary>
        /// The tests compare this value with the 256 bytes that follow the first 8 of a file
        /// written by GGZY_EncryptFileBySessionKey.
        /// </summary>
        string GGZY_GetSessionKey();
    }
}
