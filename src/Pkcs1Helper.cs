/*
 * Produces an RSA signature over a byte array using the signature key of a named CryptoAPI
 * container and provider, hashing the data with SHA-1 first. If any step fails, the Win32 error is
 * reported and null is returned. Exceptions are logged and also yield null, and the finally block
 * releases every handle.
 */
using System;
using System.Runtime.InteropServices;

namespace SyteTro
    {
    public class Pkcs1Helper
        {
        /// <summary>
        /// Returns the signature bytes in big-endian order, or null on any failure.
        /// </summary>
        public static byte[] GetRSAP1(string provider, string container, byte[] pbData)
            {
            IntPtr nCryptProv = IntPtr.Zero;
            IntPtr hCryptkey = IntPtr.Zero;
            IntPtr hHash = IntPtr.Zero;
            try
                {
                // Flags of 0 open an existing container rather than creating one, so the named
                // container must already hold a key.
                if (!CryptoAPIHelper.CryptAcquireContext(ref nCryptProv, container, provider, CryptoAPIHelper.PROV_RSA_FULL, 0))
                    {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptAcquireContext");
                    return null;
                    }
                // AT_SIGNATURE selects the container's signature key pair, the same key spec later
                // passed to CryptSignHashA.
                if (!CryptoAPIHelper.CryptGetUserKey(nCryptProv, CryptoAPIHelper.AT_SIGNATURE, ref hCryptkey))
                    {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptGetUserKey");
                    return null;
                    }

                byte[] sig;

                if (!CryptoAPIHelper.CryptCreateHash(nCryptProv, CryptoAPIHelper.CALG_SHA1, IntPtr.Zero, 0, ref hHash))
                    {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptCreateHash");
                    return null;
                    }

                if (!CryptoAPIHelper.CryptHashData(hHash, pbData, pbData.Length, 0))
                    {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptHashData");
                    return null;
                    }

                uint SigLength = 0;

                // This first call passes a null buffer so CryptoAPI writes the required signature
                // length into SigLength, for example 256 for a 2048-bit key.
                if (!CryptoAPIHelper.CryptSignHashA(hHash, CryptoAPIHelper.AT_SIGNATURE, null, 0, null, ref SigLength))
                    {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptSignHashA");
                    return null;
                    }
                sig = new byte[SigLength];

                if (!CryptoAPIHelper.CryptSignHashA(hHash, CryptoAPIHelper.AT_SIGNATURE, null, 0, sig, ref SigLength))
                    {
                    CryptoAPIHelper.showWin32Error(Marshal.GetLastWin32Error(), "CryptSignHashA");
                    return null;
                    }
                // CryptoAPI emits the signature little-endian, so reversing it gives the
                // big-endian byte order PKCS #1 uses.
                Array.Reverse(sig);
                return sig;
                }
            catch (Exception ex)
                {
                LogHelper.ShowMsg("GetRSAP1:" + ex);
                return null;
                }
            finally
                {
                // The hash is released first, then the key, then the context, and each only if it
                // was acquired.
                if (hHash != IntPtr.Zero) CryptoAPIHelper.CryptDestroyHash(hHash);
                if (hCryptkey != IntPtr.Zero) CryptoAPIHelper.CryptDestroyKey(hCryptkey);
                if (nCryptProv != IntPtr.Zero) CryptoAPIHelper.CryptReleaseContext(nCryptProv, 0);
                }
            }
        }
    }
