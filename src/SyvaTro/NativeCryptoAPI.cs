/*
 * Declares the advapi32 CryptoAPI calls that AcpIBtnEncyptDecrpt uses to acquire a provider, hash
 * the key text, derive an RC4 key, encrypt or decrypt a buffer in place and release the handles.
 * Each call returns false on failure, and SetLastError lets the caller read the Win32 error code
 * with Marshal.GetLastWin32Error.
 */
namespace SyvaTro
{
    using System;
    using System.Runtime.InteropServices;
    using System.Security;
    using Microsoft.Win32;

    /// <summary>
    /// Native P/Invoke for cryptography API functions. 
    /// </summary>
    public class NativeCryptoAPI
    {
        public const string advapi32 = "advapi32.dll";

        [DllImport(advapi32, SetLastError=true)]
        public static extern bool CryptAcquireContext(out IntPtr hProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags); 
        [DllImport(advapi32, SetLastError=true)]
        public static extern bool CryptCreateHash(IntPtr hProv, uint Algid, IntPtr hKey, uint dwFlags, out IntPtr phHash); 
        /// <summary>
        /// Decrypts pbData in place and replaces pdwDataLen with the plaintext length.
        /// </summary>
        [DllImport(advapi32, SetLastError=true)]
        public static extern bool CryptDecrypt(IntPtr hKey, IntPtr hHash, bool Final, uint dwFlags, byte[] pbData, ref uint pdwDataLen); 
        [DllImport(advapi32, SetLastError=true)]
        public static extern bool CryptDeriveKey(IntPtr hProv, uint Algid, IntPtr hBaseData, uint dwFlags, out IntPtr phKey); 
        [DllImport(advapi32, SetLastError=true)]
        public static extern bool CryptDestroyHash(IntPtr hHash);
        [DllImport(advapi32, SetLastError=true)]
        public static extern bool CryptDestroyKey(IntPtr hKey); 
        /// <summary>
        /// With pbData null, pdwDataLen only receives the size needed; otherwise pbData, which is
        /// dwBufLen bytes long, is encrypted in place and pdwDataLen becomes the ciphertext length.
        /// </summary>
        [DllImport(advapi32, SetLastError=true)]
        public static extern bool CryptEncrypt(IntPtr hKey, IntPtr hHash, bool Final, uint dwFlags, byte[] pbData, ref uint pdwDataLen, uint dwBufLen); 
        [DllImport(advapi32, SetLastError=true)]
        public static extern bool CryptHashData(IntPtr hHash, byte[] pbData, int dwDataLen, uint dwFlags); 
        [DllImport(advapi32, SetLastError=true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);           
    }
}
