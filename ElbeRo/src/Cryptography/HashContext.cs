/*
 * Wraps a native CryptoAPI hash handle so managed code can feed data into it, read the hash value,
 * set hash parameters and sign the hash with a container key. The handle is created by other code
 * in this assembly and owned by this object until Dispose destroys it. Each native call that
 * reports failure is turned into a Win32Exception. Under CryptoAPI, reading the value or signing
 * finishes the hash, so data must be added first.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ElbeRo.Cryptography.NativeApi;

namespace ElbeRo.Cryptography
{
    public class HashContext : IDisposable
    {
        private IntPtr handler = IntPtr.Zero;

        /// <summary>
        /// Takes ownership of the given handle; Dispose will destroy it.
        /// </summary>
        internal HashContext(IntPtr hashContext) => handler = hashContext;

        public IntPtr Handler => handler;

        public void AddData(byte[] data, int flags)
        {
            if (!CryptoApi.CryptHashData(Handler, data, data.Length, flags))
            {
                throw new Win32Exception();
            }
        }

        public byte[] GetValue()
        {
            var size = 0;
            // The first call passes a null buffer, so CryptoAPI only writes the required length
            // into size.
            if (!CryptoApi.CryptGetHashParam(Handler, HashParameters.HP_HASHVAL, null, ref size, 0))
            {
                throw new Win32Exception();
            }

            // A reported length of zero is treated as an error instead of returning an empty
            // array.
            if (size == 0)
            {
                throw new Win32Exception();
            }

            var hashBytes = new byte[size];
            if (!CryptoApi.CryptGetHashParam(Handler, HashParameters.HP_HASHVAL, hashBytes, ref size, 0))
            {
                throw new Win32Exception();
            }

            return hashBytes;
        }

        public void SetHashParameter(int parameterId, byte[] parameterValue, int flags)
        {
            if (!CryptoApi.CryptSetHashParam(Handler, parameterId, parameterValue, flags))
            {
                throw new Win32Exception();
            }
        }

        public byte[] SignHash(KeyNumber keyNumber, int flags)
        {
            var size = 0;
            // Same two-step pattern as GetValue: query the signature length first, then fill a
            // buffer of that length.
            if (!CryptoApi.CryptSignHash(handler, (int) keyNumber, null, flags, null, ref size))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            var signature = new byte[size];
            if (!CryptoApi.CryptSignHash(handler, (int) keyNumber, null, flags, signature, ref size))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            return signature;
        }

        private bool disposed = false;

        /// <summary>
        /// Repeated calls do nothing; once the handle is zeroed, any later hash call passes a zero
        /// handle to CryptoAPI.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            // A context built with a zero handle has nothing to destroy.
            if (Handler == IntPtr.Zero)
                return;

            CryptoApi.CryptDestroyHash(Handler);
            handler = IntPtr.Zero;

            disposed = true;
        }
    }
}
