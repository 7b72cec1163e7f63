/*
 * Keeps one native module handle across its lifetime: the constructor loads it, Invoke resolves
 * exports from it into delegates, and Dispose frees it, so lookups must come before Dispose.
 */
using System;
using System.Runtime.InteropServices;

namespace SyteTro
{
    public class NotHostingDLLHandler : IDisposable
    {
        /// <summary>
        /// Module handle shared by Invoke and Dispose, set once in the constructor.
        /// </summary>
        private IntPtr hModule;
        [DllImport("Kernel32.dll", EntryPoint = "LoadLibrary")]
        private static extern IntPtr LoadLibrary(string path);

        [DllImport("Kernel32.dll", EntryPoint = "GetProcAddress", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr lib, string FunName);

        [DllImport("kernel32.dll", EntryPoint = "FreeLibrary")]
        public static extern bool FreeLibrary(IntPtr lib);
        private bool IsDisposed = false;

        public NotHostingDLLHandler(string path)
        {
            hModule = LoadLibrary(path);
            LogHelper.ShowMsg("LoadLibrary=" + path);
        }
        public Delegate Invoke(string funName, Type type)
        {
            Delegate r = null;
            try
            {
                IntPtr s = GetProcAddress(hModule, funName);
                // A zero pointer from a missing export makes this call throw, so Invoke then
                // returns null.
                r = Marshal.GetDelegateForFunctionPointer(s, type);
            }
            catch (Exception)
            {
                LogHelper.ShowMsg(new System.ComponentModel.Win32Exception().Message);
            }
            return r;
        }
        ~NotHostingDLLHandler()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                // Only an explicit Dispose frees the library; the finalizer path just sets the
                // flag.
                if (disposing)
                {
                    FreeLibrary(hModule);
                    LogHelper.ShowMsg("FreeLibrary");
                }
            }
            // Set on every call, so a repeated Dispose skips FreeLibrary.
            IsDisposed = true;
        }
    }
}
