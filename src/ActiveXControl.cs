/*
 * Implements IObjectSafety so that a browser hosting this control can ask which of its COM
 * interfaces are safe for untrusted scripting and for untrusted initialization data. Both methods
 * format the requested interface ID as a string and switch on it against the constant IID strings.
 * IDispatch and IDispatchEx are tied to the scripting flag. The three persistence interfaces are
 * tied to the data flag. Every answer also depends on two private booleans, both initialized to
 * true, that both methods read.
 */
using System.Runtime.InteropServices;
using System;

namespace SyteTro
{
    public abstract class ActiveXControl : IObjectSafety
    {
        #region 实现IObjectSafety接口用于适配在IE中运行
        //IDispatch
        private const string _IID_IDispatch = "{00020400-0000-0000-C000-000000000046}";
        //IDispatchEx
        private const string _IID_IDispatchEx = "{A6EF9860-C720-11D0-9337-00A0C90DCAA9}";
        //IPersistStorage 
        private const string _IID_IPersistStorage = "{0000010A-0000-0000-C000-000000000046}";
        //IPersistStream
        private const string _IID_IPersistStream = "{00000109-0000-0000-C000-000000000046}";
        //IPersistPropertyBag
        private const string _IID_IPersistPropertyBag = "{37D84F60-42CB-11CE-8135-00AA004BB851}";
        //组件对脚本安全
        private const int INTERFACESAFE_FOR_UNTRUSTED_CALLER = 0x00000001;
        //组件对数据安全
        private const int INTERFACESAFE_FOR_UNTRUSTED_DATA = 0x00000002;
        /// <summary>
        /// HRESULT values returned to the COM caller: 0 for success, and the standard failure and
        /// "no such interface" codes; unchecked is needed because the 0x8000xxxx literals overflow
        /// int.
        /// </summary>
        const int S_OK = 0;
        const int E_FAIL = unchecked((int)0x80004005);
        const int E_NOINTERFACE = unchecked((int)0x80004002);
        public int GetInterfaceSafetyOptions(ref Guid riid, ref int pdwSupportedOptions, ref int pdwEnabledOptions)
        {
            int Rslt = E_FAIL;
            // Format "B" gives the braced form with lowercase hex, so ToUpper is required to match
            // the uppercase constants; without it an IID such as {0000010a-...} would fall to the
            // default case.
            string strGUID = riid.ToString("B").ToUpper();

            //we support both of these two options and in both cases we will
            //set the enabled flags, but only return S_OK
            pdwSupportedOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER | INTERFACESAFE_FOR_UNTRUSTED_DATA;
            switch (strGUID)
            {
                case _IID_IDispatch:
                case _IID_IDispatchEx:
                    Rslt = S_OK;
                    pdwEnabledOptions = 0;
                    // Enabled options end up as 0 or 1 here, never including the data flag.
                    if (_fSafeForScripting == true) pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_CALLER;
                    break;
                case _IID_IPersistStorage:
                case _IID_IPersistStream:
                case _IID_IPersistPropertyBag:
                    Rslt = S_OK;
                    pdwEnabledOptions = 0;
                    // Enabled options end up as 0 or 2 here, never including the scripting flag.
                    if (_fSafeForInitializing == true) pdwEnabledOptions = INTERFACESAFE_FOR_UNTRUSTED_DATA;
                    break;
                default:
                    Rslt = E_NOINTERFACE;
                    break;
            }
            return Rslt;
        }
        public int SetInterfaceSafetyOptions(ref Guid riid, int dwOptionSetMask, int dwEnabledOptions)
        {
            int Rslt = E_FAIL;
            string strGUID = riid.ToString("B").ToUpper();

            switch (strGUID)
            {
                case _IID_IDispatch:
                case _IID_IDispatchEx:
                    // The masked request must equal exactly the scripting flag: mask 1 with
                    // options 1 gives S_OK, but mask 3 with options 3 gives 3, so Rslt stays
                    // E_FAIL.
                    if (((dwEnabledOptions & dwOptionSetMask) == INTERFACESAFE_FOR_UNTRUSTED_CALLER) && (_fSafeForScripting == true))
                        Rslt = S_OK;
                    break;
                case _IID_IPersistStorage:
                case _IID_IPersistStream:
                case _IID_IPersistPropertyBag:
                    // Same exact-match rule for the data flag: mask 2 with options 2 succeeds,
                    // while a request that also asks for the scripting bit fails with E_FAIL.
                    if (((dwEnabledOptions & dwOptionSetMask) == INTERFACESAFE_FOR_UNTRUSTED_DATA) && (_fSafeForInitializing == true))
                        Rslt = S_OK;
                    break;
                default:
                    Rslt = E_NOINTERFACE;
                    break;
            }
            return Rslt;
        }
        /// <summary>
        /// These two flags are read by both interface methods; setting either to false makes Get
        /// report 0 enabled options and makes Set fail for that interface group.
        /// </summary>
        private bool _fSafeForScripting = true;
        private bool _fSafeForInitializing = true;
        #endregion
    }
}
