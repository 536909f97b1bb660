/*
 * Wraps a CryptoAPI provider context and a key handle to sign and verify STB 34.101.45 signatures
 * over ready hash values. The public constructors open an existing key container through
 * AvCSP.seldarexProvider and then fetch its AT_SIGNATURE key. The container is either the default
 * one named by Utils.GetContainerName on AvCSP.StaticProv or one the caller names. Create instead
 * opens a verify-only context and imports a certificate's public key. Signing and verification
 * both create a CALG_BELT_HASH hash object, load the caller's hash with HP_HASHVAL and then call
 * CryptSignHash or CryptVerifySignature, and the instance releases both handles in Dispose.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IxriVan.Crypto.CryptoAPI;

namespace IxriVan.Crypto.Avest
{
    /// <summary>
    /// Сигнатура СТБ 34.101.45
    /// </summary>
    public sealed partial class Bign_AvCSP : AsymmetricAlgorithm
    {
        /// <summary>
        /// Provider context owned by this instance; CreateSignature and GetPublicKeyId work through
        /// it directly, using the container's AT_SIGNATURE key rather than _safeKeyHandle.
        /// </summary>
        private SafeProvHandle _safeProvHandle;
        /// <summary>
        /// Either the container's AT_SIGNATURE key from _GetKey or the public key imported by
        /// Create; only VerifySignature reads it.
        /// </summary>
        private SafeKeyHandle _safeKeyHandle;

        /// <summary>
        /// Returns the owned handle objects themselves, so closing one elsewhere also closes it for
        /// this instance.
        /// </summary>
        internal SafeProvHandle ProvHandle { get { return _safeProvHandle; } }
        internal SafeKeyHandle KeyHandle { get { return _safeKeyHandle; } }

        #region Конструкторы и деструкторы.
        /// <summary>
        /// Takes ownership of both handles as given; Create is the caller that uses it.
        /// </summary>
        private Bign_AvCSP (SafeProvHandle hProv, SafeKeyHandle hKey)
        {
            _safeProvHandle = hProv;
            _safeKeyHandle = hKey;
        }

        /// <summary>
        /// Открывает ключ контейнера по умолчанию. 
        /// </summary>
        public Bign_AvCSP ()
        {
            Log.Info("Bign_AvCSP");

            // Flags 0 in CryptAcquireContext open an existing container, so the call fails if the
            // container with this name is absent.
            var containerName = Utils.GetContainerName(AvCSP.StaticProv);
            var safeProvHandle = SafeProvHandle.InvalidHandle;
            Log.Debug("Bign_AvCSP: CryptAcquireContext");
            if (!CAPISafe.CryptAcquireContext(
                    ref safeProvHandle,
                    containerName,
                    AvCSP.seldarexProvider.ProviderName,
                    AvCSP.seldarexProvider.ProviderType,
                    0))
            {
                Log.Debug("Bign_AvCSP: CryptAcquireContext failed.");
                // On failure no handle is stored; the Win32 error code read right after the call
                // becomes the exception's code.
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            _safeProvHandle = safeProvHandle;
            Log.Debug(string.Format("Bign_AvCSP: CryptAcquireContext succeeded. provHandle = {0}", _safeProvHandle.DangerousGetHandle()));
            // The key is fetched only after the context is stored, because _GetKey works through
            // the open context.
            _safeKeyHandle = _GetKey(_safeProvHandle);
        }

        /// <summary>
        /// Открывает ключ именованого контейнера. 
        /// </summary>
        public Bign_AvCSP (string containerName, bool fakeParam)
        {
            // Same steps as the parameterless constructor, but with the caller's container name
            // and without logging.
            var safeProvHandle = SafeProvHandle.InvalidHandle;
            if (!CAPISafe.CryptAcquireContext(
                    ref safeProvHandle,
                    containerName,
                    AvCSP.seldarexProvider.ProviderName,
                    AvCSP.seldarexProvider.ProviderType,
                    0))
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            _safeProvHandle = safeProvHandle;
            _safeKeyHandle = _GetKey(_safeProvHandle);
        }

        /// <summary>
        /// Открывает ключ контейнера по умолчанию; номер сертификата записывается в журнал.
        /// </summary>
        public Bign_AvCSP (string serialNumber)
        {
            // Apart from the logged serial number, the steps match the parameterless constructor.
            Log.Info(string.Format("Bign_AvCSP: serialNumber = {0}", serialNumber));
            var containerName = Utils.GetContainerName(AvCSP.StaticProv);
            var safeProvHandle = SafeProvHandle.InvalidHandle;
            Log.Debug("Bign_AvCSP: CryptAcquireContext");
            if (!CAPISafe.CryptAcquireContext(
                    ref safeProvHandle,
                    containerName,
                    AvCSP.seldarexProvider.ProviderName,
                    AvCSP.seldarexProvider.ProviderType,
                    0))
            {
                Log.Debug("Bign_AvCSP: CryptAcquireContext failed.");
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            _safeProvHandle = safeProvHandle;
            Log.Debug(string.Format("Bign_AvCSP: CryptAcquireContext succeeded. provHandle = {0}", _safeProvHandle.DangerousGetHandle()));
            _safeKeyHandle = _GetKey(_safeProvHandle);
        }

        /// <summary>
        /// The instance takes over provHandle: its Dispose closes it, so the caller shares one
        /// handle object with this instance.
        /// </summary>
        internal Bign_AvCSP (SafeProvHandle provHandle)
        {
            _safeProvHandle = provHandle;
            _safeKeyHandle = _GetKey(_safeProvHandle);
        }

        /// <summary>
        /// Создает эфемерный ключ.
        /// </summary>
        public static Bign_AvCSP Create(PublicKey pubKey)
        {
            var safeProvHandle = SafeProvHandle.InvalidHandle;
            Log.Debug("Bign_AvCSP: CryptAcquireContext");
            // CRYPT_VERIFYCONTEXT with a null container gives a context without access to any
            // stored private key, which is enough to import a public key and verify.
            if (!CAPISafe.CryptAcquireContext(
                    ref safeProvHandle,
                    null,
                    AvCSP.seldarexProvider.ProviderName,
                    AvCSP.seldarexProvider.ProviderType,
                    CAPIConstants.CRYPT_VERIFYCONTEXT))
            {
                Log.Debug("Bign_AvCSP.Create: CryptAcquireContext failed.");
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            Log.Debug(string.Format("Bign_AvCSP.Create: CryptAcquireContext succeeded. provHandle = {0}", safeProvHandle.DangerousGetHandle()));

            var safeKeyHandle = SafeKeyHandle.InvalidHandle;
            // Builds the key from the certificate's algorithm OID, parameters and key value; a
            // null pubKey or a failed import closes safeProvHandle and rethrows.
            try
            {
                safeKeyHandle = _ImportPublicKeyInfo(safeProvHandle, pubKey.Oid.Value, pubKey.EncodedParameters.RawData, pubKey.EncodedKeyValue.RawData);
            }
            catch
            {
                safeProvHandle.Dispose();
                throw;
            }

            // Both handles pass to the new instance, which disposes them.
            return new Bign_AvCSP(safeProvHandle, safeKeyHandle);
        }

        /// <summary>
        /// The key is released before the context it was obtained from; the IsClosed checks make a
        /// second Dispose call do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_safeKeyHandle != null && !_safeKeyHandle.IsClosed)
            {
                _safeKeyHandle.Dispose();
            }

            if (_safeProvHandle != null && !_safeProvHandle.IsClosed)
            {
                _safeProvHandle.Dispose();
            }
        }
        #endregion

        /// <summary>
        /// Не реализовано.
        /// </summary>
        public override void FromXmlString(string xmlString)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        public override string KeyExchangeAlgorithm
        {
            // No key exchange algorithm is offered; the key serves signatures only.
            get { return null; }
        }

        public override string SignatureAlgorithm
        {
            get { return "СТБ 34.101.45/34.101.31"; }
        }

        /// <summary>
        /// Не реализовано.
        /// </summary>
        public override string ToXmlString(bool includePrivateParameters)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Создание сигнатуры по хэшу.
        /// </summary>
        public byte[] CreateSignature(byte[] rgbHash)
        {
            // The hash is signed with the AT_SIGNATURE key held in _safeProvHandle's container,
            // not with _safeKeyHandle.
            return _SignHash(_safeProvHandle, rgbHash);
        }

        /// <summary>
        /// Проверка сигнатуры.
        /// </summary>
        public bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
        {
            // An invalid key handle is replaced with the container's AT_SIGNATURE key before
            // verifying; a valid one, including a key imported by Create, is used as is.
            if (_safeKeyHandle.IsInvalid)
            {
                _safeKeyHandle = _GetKey(_safeProvHandle);
            }
            return _VerifyHash(_safeProvHandle, _safeKeyHandle, rgbHash, rgbSignature);
        }

        /// <summary>
        /// CryptGetUserKey opens the container's existing signature key pair; a container without
        /// one makes this throw instead of returning an invalid handle.
        /// </summary>
        private static SafeKeyHandle _GetKey(SafeProvHandle hProv)
        {
            var safeHKey = SafeKeyHandle.InvalidHandle;
            if (!CAPISafe.CryptGetUserKey(hProv, CAPIConstants.AT_SIGNATURE, ref safeHKey))
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            return safeHKey;
        }

        /// <summary>
        /// The blob is copied to unmanaged memory for CryptImportKey, with no decrypting key and
        /// flags 0; the copy is freed in finally whether the import succeeds or throws.
        /// </summary>
        private static SafeKeyHandle _ImportKey(SafeProvHandle hProv, byte[] pubKeyBlob)
        {
            var safeHKey = SafeKeyHandle.InvalidHandle;
            var ptrPubKeyBlob = Utils.ByteToPtr(pubKeyBlob);
            try
            {
                Log.Debug("Bign_AvCSP._ImportKey: CryptImportKey");
                if (!CAPISafe.CryptImportKey(
                        hProv,
                        ptrPubKeyBlob.DangerousGetHandle(),
                        (uint)pubKeyBlob.Length,
                        SafeKeyHandle.InvalidHandle,
                        0,
                        ref safeHKey))
                {
                    Log.Debug(string.Format("Bign_AvCSP._ImportKey: CryptImportKey failed. provHandle = {0}", hProv.DangerousGetHandle()));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                Log.Debug(string.Format("Bign_AvCSP._ImportKey: CryptImportKey succeeded. provHandle = {0}, keyHandle = {1}", hProv.DangerousGetHandle(), safeHKey.DangerousGetHandle()));
                return safeHKey;
            }
            finally
            {
                ptrPubKeyBlob.Close();
            }
        }

        /// <summary>
        /// Builds a hash object whose value is set directly from rgbHash, so no data is hashed
        /// here; CryptVerifySignature then checks rgbSignature against it with hKey.
        /// </summary>
        private static bool _VerifyHash(SafeProvHandle hProv, SafeKeyHandle hKey, byte[] rgbHash, byte[] rgbSignature)
        {
            var safeHHash = SafeHashHandle.InvalidHandle;
            Log.Debug("Bign_AvCSP._VerifyHash: CryptCreateHash");
            // CALG_BELT_HASH is the same algorithm id HBelt_AvCSP uses, so rgbHash must come from that
            // hash to verify.
            if (!CAPISafe.CryptCreateHash(hProv, AvCSP.CALG_BELT_HASH, SafeKeyHandle.InvalidHandle, 0, ref safeHHash))
            {
                Log.Debug(string.Format("Bign_AvCSP._VerifyHash: CryptCreateHash failed. provHandle = {0}", hProv.DangerousGetHandle()));
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            Log.Debug(string.Format("Bign_AvCSP._VerifyHash: CryptCreateHash succeeded. provHandle = {0}, hashHandle = {1}", hProv.DangerousGetHandle(), safeHHash.DangerousGetHandle()));

            // HP_HASHVAL takes no length, so the provider reads its own hash size from
            // ptrHashValue; rgbHash must be at least that long.
            var ptrHashValue = Utils.ByteToPtr(rgbHash);
            var ptrSignature = Utils.ByteToPtr(rgbSignature);
            try
            {
                Log.Debug("Bign_AvCSP._VerifyHash: CryptSetHashParam");
                if (!CAPISafe.CryptSetHashParam(safeHHash, CAPIConstants.HP_HASHVAL, ptrHashValue.DangerousGetHandle(), 0))
                {
                    Log.Debug(string.Format("Bign_AvCSP._VerifyHash: CryptSetHashParam failed. provHandle = {0}, hashHandle = {1}", hProv.DangerousGetHandle(), safeHHash.DangerousGetHandle()));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                Log.Debug(string.Format("Bign_AvCSP._VerifyHash: CryptSetHashParam succeeded. provHandle = {0}, hashHandle = {1}", hProv.DangerousGetHandle(), safeHHash.DangerousGetHandle()));

                Log.Debug("Bign_AvCSP._VerifyHash: CryptVerifySignature");
                // The boolean result is returned as is, so a mismatching signature, like any other
                // failure of this call, yields false rather than an exception.
                var result = CAPISafe.CryptVerifySignature(safeHHash, ptrSignature.DangerousGetHandle(), (uint)rgbSignature.Length, hKey, null, 0);
                Log.Debug(string.Format("Bign_AvCSP._VerifyHash: CryptVerifySignature succeeded. provHandle = {0}, hashHandle = {1}, result = {2}", hProv.DangerousGetHandle(), safeHHash.DangerousGetHandle(), result));
                return result;
            }
            finally
            {
                // The hash handle is disposed on every path, including a thrown exception.
                safeHHash.Dispose();
                // Both unmanaged copies are freed on every path as well.
                ptrSignature.Close();
                ptrHashValue.Close();
            }
        }

        /// <summary>
        /// Подписывает готовое значение хэша ключом AT_SIGNATURE контекста hProv.
        /// </summary>
        private static unsafe byte[] _SignHash(SafeProvHandle hProv, byte[] hash)
        {
            // Same hash-object setup as _VerifyHash; the signature then comes from CryptSignHash
            // with the AT_SIGNATURE key.
            var safeHHash = SafeHashHandle.InvalidHandle;
            if (!CAPISafe.CryptCreateHash(hProv, AvCSP.CALG_BELT_HASH, SafeKeyHandle.InvalidHandle, 0, ref safeHHash))
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            var ptrHashValue = Utils.ByteToPtr(hash);
            try
            {
                if (!CAPISafe.CryptSetHashParam(safeHHash, CAPIConstants.HP_HASHVAL, ptrHashValue.DangerousGetHandle(), 0))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                // First call with a null buffer only asks for the signature size.
                uint cbSignature = 0;
                if (!CAPISafe.CryptSignHash(safeHHash, CAPIConstants.AT_SIGNATURE, null, 0, IntPtr.Zero, new IntPtr(&cbSignature)))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                // The buffer has the size the first call reported; the second call writes the
                // actual length back into cbSignature, and only that many bytes are copied out.
                using (var ptrSignature = Utils.LocalAlloc(0, new IntPtr(cbSignature)))
                {
                    if (!CAPISafe.CryptSignHash(safeHHash, CAPIConstants.AT_SIGNATURE, null, 0, ptrSignature.DangerousGetHandle(), new IntPtr(&cbSignature)))
                    {
                        throw new CryptographicException(Marshal.GetLastWin32Error());
                    }
                    return Utils.PtrToByte(ptrSignature.DangerousGetHandle(), cbSignature);
                }
            }
            finally
            {
                // Both the hash value copy and the hash object are released whether signing
                // succeeds or throws.
                ptrHashValue.Close();
                safeHHash.Dispose();
            }
        }

        /// <summary>
        /// Импортирует открытый ключ (OID алгоритма, параметры, значение ключа) в контекст hProv.
        /// </summary>
        private static SafeKeyHandle _ImportPublicKeyInfo(SafeProvHandle hProv, string oid, byte[] parameters, byte[] key)
        {
            // Builds a CERT_PUBLIC_KEY_INFO whose blobs point at unmanaged copies of parameters
            // and key; these copies must outlive the import, so they are freed only in finally.
            var ptrParameters = Utils.ByteToPtr(parameters);
            var ptrKey = Utils.ByteToPtr(key);
            var info = new CAPIBase.CERT_PUBLIC_KEY_INFO();
            info.Algorithm.pszObjId = oid;
            info.Algorithm.Parameters.cbData = (uint)parameters.Length;
            info.Algorithm.Parameters.pbData = ptrParameters.DangerousGetHandle();
            info.PublicKey.cbData = (uint)key.Length;
            info.PublicKey.pbData = ptrKey.DangerousGetHandle();
            // The structure is marshalled into its own LocalAlloc block of its unmanaged size;
            // fDeleteOld is false because the block is new.
            var ptrInfo = Utils.LocalAlloc(0, new IntPtr(Marshal.SizeOf(info)));
            Marshal.StructureToPtr(info, ptrInfo.DangerousGetHandle(), false);
            try
            {
                var safeHKey = SafeKeyHandle.InvalidHandle;
                // Both ASN encodings are passed as the encoding type of the structure.
                if (!CAPISafe.CryptImportPublicKeyInfo(
                        hProv,
                        CAPIConstants.PKCS_7_ASN_ENCODING | CAPIConstants.X509_ASN_ENCODING,
                        ptrInfo.DangerousGetHandle(),
                        ref safeHKey))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                return safeHKey;
            }
            finally
            {
                // DestroyStructure frees the unmanaged OID string that StructureToPtr created for
                // pszObjId before the block holding it is freed.
                Marshal.DestroyStructure(ptrInfo.DangerousGetHandle(), typeof(CAPIBase.CERT_PUBLIC_KEY_INFO));
                ptrInfo.Close();
                ptrKey.Close();
                ptrParameters.Close();
            }
        }

        /// <summary>
        /// Возвращает значение SubjectKeyIdentifier открытого ключа.
        /// </summary>
        public string GetPublicKeyId()
        {
            return _GetPublicKeyId(_safeProvHandle);
        }

        /// <summary>
        /// Exports the CERT_PUBLIC_KEY_INFO of the container's AT_SIGNATURE public key; the first
        /// call with a null buffer only fills cbPubKeyInfo.
        /// </summary>
        private static unsafe string _GetPublicKeyId(SafeProvHandle hProv)
        {
            var ptrPubKeyInfo = SafeLocalAllocHandle.InvalidHandle;
            uint cbPubKeyInfo = 0;
            if (!CAPISafe.CryptExportPublicKeyInfo(
                    hProv,
                    CAPIConstants.AT_SIGNATURE,
                    CAPIConstants.PKCS_7_ASN_ENCODING | CAPIConstants.X509_ASN_ENCODING,
                    IntPtr.Zero,
                    new IntPtr(&cbPubKeyInfo)))
            {
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }

            try
            {
                // The second call gets a 0x100000-byte buffer, with cbPubKeyInfo from the first
                // call passed as its length.
                ptrPubKeyInfo = Utils.LocalAlloc(0, new IntPtr(0x100000));
                if (!CAPISafe.CryptExportPublicKeyInfo(
                        hProv,
                        CAPIConstants.AT_SIGNATURE,
                        CAPIConstants.PKCS_7_ASN_ENCODING | CAPIConstants.X509_ASN_ENCODING,
                        ptrPubKeyInfo.DangerousGetHandle(),
                        new IntPtr(&cbPubKeyInfo)))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }

                // The structure's PublicKey.pbData points into the same buffer, so the key bytes
                // are copied out before finally frees it.
                var pubKeyInfo = (CAPIBase.CERT_PUBLIC_KEY_INFO)Marshal.PtrToStructure(ptrPubKeyInfo.DangerousGetHandle(), typeof(CAPIBase.CERT_PUBLIC_KEY_INFO));
                // Only the raw key bits are hashed, not the algorithm OID or parameters; the
                // 20-byte SHA-1 digest is returned as a hex string.
                return Hex.EncodeHexString(new SHA1Managed().ComputeHash(Utils.PtrToByte(pubKeyInfo.PublicKey.pbData, pubKeyInfo.PublicKey.cbData)));
            }
            finally
            {
                ptrPubKeyInfo.Close();
            }
        }

    }
}
