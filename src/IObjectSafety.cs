/*
 * Declares the COM IObjectSafety interface under its standard IID, through which a control reports
 * and accepts its script and data safety options.
 */
using System;
using System.Runtime.InteropServices;

namespace SyteTro
{
    /// <summary>
    /// IObjectSafety (objsafe.h)：IE 据此询问控件对脚本与数据是否安全
    /// </summary>
    [ComImport]
    [Guid("CB5BDC81-93C1-11CF-8F20-00805F2CD064")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectSafety
    {
        /// <summary>
        /// PreserveSig hands back the HRESULT as the int result instead of throwing, and the two
        /// option masks come back through ref parameters.
        /// </summary>
        [PreserveSig]
        int GetInterfaceSafetyOptions(ref Guid riid, [MarshalAs(UnmanagedType.U4)] ref int pdwSupportedOptions, [MarshalAs(UnmanagedType.U4)] ref int pdwEnabledOptions);

        [PreserveSig]
        int SetInterfaceSafetyOptions(ref Guid riid, [MarshalAs(UnmanagedType.U4)] int dwOptionSetMask, [MarshalAs(UnmanagedType.U4)] int dwEnabledOptions);
    }
}
