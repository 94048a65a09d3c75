/*
 * Declares the advapi32 CryptoAPI functions that KeyContainer and the hash code call. SetLastError
 * is set on every function whose failure callers turn into a Win32Exception or check with
 * Marshal.GetLastWin32Error; only the release and destroy calls lack it. No CharSet is given, so
 * string parameters marshal as ANSI. The container name, the provider name and the PIN passed to
 * CryptSetProvParam therefore reach native code as null-terminated ANSI text.
 */
using System;
using System.Runtime.InteropServices;

namespace ElbeRo.Cryptography.NativeApi
{
    internal static class CryptoApi
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptAcquireContext(out IntPtr hProv, string pszContainer, string pszProvider, int dwProvType, int dwFlags);

        [DllImport("advapi32.dll")]
        public static extern bool CryptReleaseContext(IntPtr hProv, int dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetProvParam(IntPtr hProv, int dwParam, byte[] pbData, ref int pdwDataLen, int dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptSetProvParam(IntPtr hProv, int dwParam, string pbData, int dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetUserKey(IntPtr hProv, int dwKeySpec, out IntPtr phUserKey);

        /// <summary>
        /// With a null pbData the call only writes the needed length to pdwDataLen, so a caller can
        /// size the buffer before a second call.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetKeyParam(IntPtr hKey, int dwParam, byte[] pbData, ref int pdwDataLen, int dwFlags);

        [DllImport("advapi32.dll")]
        public static extern bool CryptDestroyKey(IntPtr hKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptCreateHash(IntPtr hProv, int algId, IntPtr hKey, int dwFlags, out IntPtr phHash);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptHashData(IntPtr hHash, byte[] pbData, int dwDataLen, int dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetHashParam(IntPtr hHash, int dwParam, byte[] pbData, ref int pdwDataLen, int dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptSetHashParam(IntPtr hHash, int dwParam, byte[] pbData, int dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptSignHash(IntPtr hHash, int dwKeySpec, string sDescription, int dwFlags, byte[] pbSignature, ref int pdwSigLen);

        [DllImport("advapi32.dll")]
        public static extern bool CryptDestroyHash(IntPtr hHash);
    }

    public static class HashParameters
    {
        /// <summary>
        /// Selects the hash value for CryptGetHashParam and CryptSetHashParam; the tests set a
        /// precomputed digest with it before signing.
        /// </summary>
        public const int HP_HASHVAL = 2;
    }
}
