/*
 * Computes an STB 1176.1 hash through a CryptoAPI CALG_BHF hash object on the shared
 * AvCSP.StaticProv context, with an optional init vector. The handle lifecycle matches
 * HBelt_AvCSP: the constructor creates it and HashCore recreates it when invalid or closed.
 * HashFinal reads and closes it, and Initialize closes it too. When an init vector was given, it
 * is set with HP_INIT_VECTOR on each new handle before any data is hashed. The final value is read
 * by HBelt_AvCSP._EndHash.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using IxriVan.Crypto.CryptoAPI;

namespace IxriVan.Crypto.Avest
{
    /// <summary>
    /// Конкретная реализация СТБ 1176.1.  
    /// </summary>
    public sealed partial class STB_1176_1_AvCSP: HashAlgorithm
    {
        private SafeHashHandle _safeHashHandle = SafeHashHandle.InvalidHandle;
        /// <summary>
        /// Only the reference is kept, so later changes to the caller's array reach handles created
        /// afterwards; null means no init vector is set.
        /// </summary>
        private byte[] _initVector;

        /// <summary>
        /// Cтандартная инициализация.
        /// </summary>
        public STB_1176_1_AvCSP()
        {
            var safeHHash = SafeHashHandle.InvalidHandle;
            Log.Debug("STB_1176_1_AvCSP: CryptCreateHash");
            // CALG_BHF is the algorithm id for this hash; it differs from the CALG_BELT_HASH used by
            // HBelt_AvCSP.
            if (!CAPISafe.CryptCreateHash(
                    AvCSP.StaticProv,
                    AvCSP.CALG_BHF,
                    SafeKeyHandle.InvalidHandle,
                    0,
                    ref safeHHash))
            {
                Log.Debug(
                    string.Format("STB_1176_1_AvCSP: CryptCreateHash failed. provHandle = {0}", AvCSP.StaticProv.DangerousGetHandle()));
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            _safeHashHandle = safeHHash;
            Log.Debug(
                string.Format("STB_1176_1_AvCSP: CryptCreateHash succeeded. provHandle = {0}, hashHandle = {1}", 
                AvCSP.StaticProv.DangerousGetHandle(), _safeHashHandle.DangerousGetHandle()));
        }

        /// <summary>
        /// The init vector is applied to the handle made by the constructor and to each handle
        /// recreated later.
        /// </summary>
        public STB_1176_1_AvCSP(byte[] initVector)
            : this()
        {
            _initVector = initVector;
            // Set right after the chained constructor created the handle and before any HashCore
            // call.
            _SetInitVector(_safeHashHandle, initVector);
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            // A handle recreated here after Initialize or a finished hash gets the constructor's
            // init vector again.
            if (_safeHashHandle.IsInvalid || _safeHashHandle.IsClosed)
            {
                var safeHHash = SafeHashHandle.InvalidHandle;
                Log.Debug("STB_1176_1_AvCSP.Initialize: CryptCreateHash");
                if (!CAPISafe.CryptCreateHash(
                        AvCSP.StaticProv,
                        AvCSP.CALG_BHF,
                        SafeKeyHandle.InvalidHandle,
                        0,
                        ref safeHHash))
                {
                    Log.Debug(
                        string.Format("STB_1176_1_AvCSP.Initialize: CryptCreateHash failed. provHandle = {0}", 
                        AvCSP.StaticProv.DangerousGetHandle()));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                _safeHashHandle = safeHHash;
                Log.Debug(
                    string.Format("STB_1176_1_AvCSP.Initialize: CryptCreateHash succeeded. provHandle = {0}, hashHandle = {1}", 
                    AvCSP.StaticProv.DangerousGetHandle(), _safeHashHandle.DangerousGetHandle()));
                // Instances from the parameterless constructor keep _initVector null and skip this
                // step.
                if (_initVector != null)
                    _SetInitVector(_safeHashHandle, _initVector);
            }
            _HashData(_safeHashHandle, array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            // Reading the value ends the handle; the next HashCore starts a fresh one with the
            // init vector.
            return _EndHash(_safeHashHandle);
        }

        /// <summary>
        /// Завершает хэширование данных и закрывает идентификатор хэша.
        /// </summary>
        public override void Initialize()
        {
            // A closed handle is left alone; an open one is disposed together with its partial
            // data.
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
            // Only cbSize bytes from ibStart are copied; the unmanaged copy is freed on every
            // path.
            var ptrData = Utils.ByteToPtr(data, ibStart, cbSize);
            try
            {
                Log.Debug("STB_1176_1_AvCSP._HashData: CryptHashData");
                if (!CAPISafe.CryptHashData(hHash, ptrData.DangerousGetHandle(), (uint)cbSize, 0))
                {
                    Log.Debug(string.Format("STB_1176_1_AvCSP._HashData: CryptHashData failed. hashHandle = {0}, size = {1}", hHash.DangerousGetHandle(), cbSize));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                Log.Debug(string.Format("STB_1176_1_AvCSP._HashData: CryptHashData succeeded. hashHandle = {0}, size = {1}", hHash.DangerousGetHandle(), cbSize));
            }
            finally
            {
                ptrData.Close();
            }
        }

        /// <summary>
        /// Читает значение хэша (HP_HASHVAL) и закрывает идентификатор хэша, как HBelt_AvCSP.
        /// </summary>
        private static byte[] _EndHash(SafeHashHandle hHash)
        {
            // Delegates so the size query, value read and handle disposal stay in one place for
            // both hash classes.
            return HBelt_AvCSP._EndHash(hHash);
        }

        /// <summary>
        /// Устанавливает вектор инициализации (HP_INIT_VECTOR) объекта хэша.
        /// </summary>
        private static void _SetInitVector(SafeHashHandle hHash, byte[] initVector)
        {
            var ptrInitVector = Utils.ByteToPtr(initVector);
            try
            {
                // HP_INIT_VECTOR takes no length, so the provider reads its own vector size from
                // the buffer.
                if (!CAPISafe.CryptSetHashParam(hHash, AvCSP.HP_INIT_VECTOR, ptrInitVector.DangerousGetHandle(), 0))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                ptrInitVector.Close();
            }
        }
    }
}
