/*
 * Wraps a CryptoAPI provider context for one key container of the provider named in the settings.
 * The constructor acquires the context and can set the key-exchange PIN, Dispose releases it, and
 * CreateHash ties hash objects to it. Two static helpers work without an instance. GetContainers
 * lists container names through a separate static handle that it keeps between calls.
 * ExportCertificateData opens a container briefly to read its certificate. Native failures become
 * a Win32Exception built from the last error, except a failed open, which becomes a
 * LogicException.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using ElbeRo.Common.Exceptions;
using ElbeRo.Cryptography.NativeApi;
using ElbeRo.Services;

namespace ElbeRo.Cryptography
{
    /// <summary>
    /// An opened key container of the configured provider. Dispose its hashes first.
    /// </summary>
    public class KeyContainer : IDisposable
    {
        private const int PP_ENUMCONTAINERS = 2, PP_KEYEXCHANGE_PIN = 32, KP_CERTIFICATE = 26, CALG_GR3411_2012_256 = 0x8021;
        private const int CRYPT_FIRST = 1, CRYPT_VERIFYCONTEXT = unchecked((int) 0xF0000000), ERROR_NO_MORE_ITEMS = 259;
        private const int SCARD_E_NO_SUCH_CERTIFICATE = unchecked((int) 0x8010002C);

        /// <summary>
        /// Shared by successive GetContainers calls: it is acquired on the call that passes
        /// CRYPT_FIRST, reused by later calls, and released once the enumeration reports no more
        /// items.
        /// </summary>
        private static IntPtr enumerationHandler;
        private IntPtr handler;

        public KeyContainer(string containerName, string password)
        {
            if (!Acquire(containerName, 0, out handler))
                throw new LogicException("Не удалось открыть контейнер " + containerName);

            // An empty or null password sets no PIN, so the context opens without one;
            // ExportCertificateData relies on this by passing an empty string.
            if (!string.IsNullOrEmpty(password) && !CryptoApi.CryptSetProvParam(handler, PP_KEYEXCHANGE_PIN, password, 0))
                throw new Win32Exception();
        }

        public HashContext CreateHash() =>
            CryptoApi.CryptCreateHash(handler, CALG_GR3411_2012_256, IntPtr.Zero, 0, out var hash) ? new HashContext(hash) : throw new Win32Exception();

        public void Dispose() => CryptoApi.CryptReleaseContext(handler, 0);

        public static string GetContainers(int flags)
        {
            // Callers start with CRYPT_FIRST and then call again without it, once per name, until
            // an empty string comes back.
            if (flags == CRYPT_FIRST && !Acquire(null, CRYPT_VERIFYCONTEXT, out enumerationHandler))
                throw new Win32Exception();

            var size = 1024;
            var name = new byte[size];
            // On success, size is overwritten with the number of bytes written, and the decoded
            // name has its trailing NUL characters trimmed.
            if (CryptoApi.CryptGetProvParam(enumerationHandler, PP_ENUMCONTAINERS, name, ref size, flags))
                return Encoding.Default.GetString(name, 0, size).TrimEnd('\0');

            if (Marshal.GetLastWin32Error() != ERROR_NO_MORE_ITEMS)
                throw new Win32Exception();

            CryptoApi.CryptReleaseContext(enumerationHandler, 0);
            return string.Empty;
        }

        public static byte[] ExportCertificateData(string containerName)
        {
            using (var container = new KeyContainer(containerName, string.Empty))
            {
                if (!CryptoApi.CryptGetUserKey(container.handler, (int) KeyNumber.Exchange, out var key))
                    throw new Win32Exception();

                try
                {
                    var size = 0;
                    // The first call passes no buffer and only learns the size; a container
                    // without a certificate yields an empty array instead of an exception.
                    if (!CryptoApi.CryptGetKeyParam(key, KP_CERTIFICATE, null, ref size, 0))
                        return Marshal.GetLastWin32Error() == SCARD_E_NO_SUCH_CERTIFICATE ? new byte[0] : throw new Win32Exception();

                    var certificate = new byte[size];
                    return CryptoApi.CryptGetKeyParam(key, KP_CERTIFICATE, certificate, ref size, 0) ? certificate : throw new Win32Exception();
                }
                finally
                {
                    CryptoApi.CryptDestroyKey(key);
                }
            }
        }

        private static bool Acquire(string containerName, int flags, out IntPtr provider)
        {
            var providerName = new SettingService().GetSignerConfigurations().CspProviderName;
            var providerType = Convert.ToInt32(new SignerService().GetCspProviders()[providerName]);
            return CryptoApi.CryptAcquireContext(out provider, containerName, providerName, providerType, flags);
        }
    }
}
