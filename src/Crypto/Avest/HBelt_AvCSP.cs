/*
 * Computes an STB 34.101.31 hash through a CryptoAPI CALG_BELT_HASH hash object created on the
 * shared AvCSP.StaticProv context. The constructor creates the first hash handle, and HashCore
 * feeds data to it. HashCore creates a new handle whenever the current one is invalid or closed.
 * HashFinal reads the value through _EndHash, which closes the handle, and Initialize also closes
 * it, so each new computation after the first starts on a fresh handle. STB_1176_1_AvCSP reuses
 * _EndHash.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using IxriVan.Crypto.CryptoAPI;

namespace IxriVan.Crypto.Avest
{
    /// <summary>
    /// Реализация хэширования СТБ 34.101.31.
    /// </summary>
    public sealed partial class HBelt_AvCSP : HashAlgorithm
    {
        /// <summary>
        /// Never reset in place: a finished or cleared hash is disposed and replaced by a new
        /// handle.
        /// </summary>
        private SafeHashHandle _safeHashHandle = SafeHashHandle.InvalidHandle;

        /// <summary>
        /// Cтандартная инициализация.
        /// </summary>
        public HBelt_AvCSP()
        {
            var safeHHash = SafeHashHandle.InvalidHandle;
            Log.Debug("HBelt_AvCSP: CryptCreateHash");
            if (!CAPISafe.CryptCreateHash(AvCSP.StaticProv, AvCSP.CALG_BELT_HASH, SafeKeyHandle.InvalidHandle, 0,
                                                        ref safeHHash))
            {
                Log.Debug(string.Format("HBelt_AvCSP: CryptCreateHash failed. provHandle = {0}", AvCSP.StaticProv.DangerousGetHandle()));
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            _safeHashHandle = safeHHash;
            Log.Debug(string.Format("HBelt_AvCSP: CryptCreateHash succeeded. provHandle = {0}, hashHandle = {1}", AvCSP.StaticProv.DangerousGetHandle(), _safeHashHandle.DangerousGetHandle()));
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            // Recreation here covers an instance reused after HashFinal or Initialize, both of
            // which leave the handle closed.
            if (_safeHashHandle.IsInvalid || _safeHashHandle.IsClosed)
            {
                var safeHHash = SafeHashHandle.InvalidHandle;
                Log.Debug("HBelt_AvCSP.Initialize: CryptCreateHash");
                if (!CAPISafe.CryptCreateHash(AvCSP.StaticProv, AvCSP.CALG_BELT_HASH, SafeKeyHandle.InvalidHandle, 0,
                                                        ref safeHHash))
                {
                    Log.Debug(string.Format("HBelt_AvCSP.Initialize: CryptCreateHash failed. provHandle = {0}", AvCSP.StaticProv.DangerousGetHandle()));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                _safeHashHandle = safeHHash;
                Log.Debug(string.Format("HBelt_AvCSP.Initialize: CryptCreateHash succeeded. provHandle = {0}, hashHandle = {1}", AvCSP.StaticProv.DangerousGetHandle(), _safeHashHandle.DangerousGetHandle()));
            }
            _HashData(_safeHashHandle, array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            // After this call the handle is closed until the next HashCore creates a new one.
            return _EndHash(_safeHashHandle);
        }

        /// <summary>
        /// Завершает хэширование данных и закрывает идентификатор хэша.
        /// </summary>
        public override void Initialize()
        {
            // After HashFinal the handle is already closed, so this returns without work;
            // otherwise partial data is discarded by disposing the handle.
            if (_safeHashHandle == null || _safeHashHandle.IsClosed) return;
            _safeHashHandle.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            // Release unmanaged resources here.
            if (_safeHashHandle != null && !_safeHashHandle.IsClosed)
            {
                _safeHashHandle.Dispose();
            }
            // Pass control to base.
            base.Dispose(disposing);
        }

        private static void _HashData(SafeHashHandle hHash, byte[] data, int ibStart, int cbSize)
        {
            // Only cbSize bytes from ibStart are copied to unmanaged memory, and the copy is freed
            // on every path.
            var ptrData = Utils.ByteToPtr(data, ibStart, cbSize);
            try
            {
                Log.Debug("HBelt_AvCSP._HashData: CryptHashData");
                if (!CAPISafe.CryptHashData(hHash, ptrData.DangerousGetHandle(), (uint)cbSize, 0))
                {
                    Log.Debug(string.Format("HBelt_AvCSP._HashData: CryptHashData failed. hashHandle = {0}, size = {1}", hHash.DangerousGetHandle(), cbSize));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                Log.Debug(string.Format("HBelt_AvCSP._HashData: CryptHashData succeeded. hashHandle = {0}, size = {1}", hHash.DangerousGetHandle(), cbSize));
            }
            finally
            {
                ptrData.Close();
            }
        }

        /// <summary>
        /// Читает значение хэша (HP_HASHVAL) и закрывает идентификатор хэша; им же пользуется
        /// STB_1176_1_AvCSP.
        /// </summary>
        internal static unsafe byte[] _EndHash(SafeHashHandle hHash)
        {
            try
            {
                uint cbHash = 0;
                // The first call with a null buffer only reports the hash size in cbHash; the
                // second fills a buffer of that size.
                if (!CAPISafe.CryptGetHashParam(hHash, CAPIBase.HP_HASHVAL, IntPtr.Zero, new IntPtr(&cbHash), 0))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                using (var ptrHash = Utils.LocalAlloc(0, new IntPtr(cbHash)))
                {
                    if (!CAPISafe.CryptGetHashParam(hHash, CAPIBase.HP_HASHVAL, ptrHash.DangerousGetHandle(), new IntPtr(&cbHash), 0))
                    {
                        throw new CryptographicException(Marshal.GetLastWin32Error());
                    }
                    return Utils.PtrToByte(ptrHash.DangerousGetHandle(), cbHash);
                }
            }
            finally
            {
                // The hash handle is disposed even when reading fails, so callers cannot use it
                // after this call.
                hHash.Dispose();
            }
        }
    }
}
