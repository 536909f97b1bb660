/*
 * Declares the static P/Invoke entry points into crypt32, advapi32 and kernel32 that the CryptoAPI
 * layer calls to work with provider contexts, hashing, keys, signatures, public key info,
 * certificate properties and local memory. The class is abstract and has only static externs, so
 * callers reach them through the type name or through subclasses such as CAPIUnsafe. Handles come
 * back as SafeHandle subclasses, which the marshaler wraps so that the matching free function runs
 * when a wrapper is disposed or finalized. The destroy and release imports take raw IntPtr values
 * instead, because the handle classes call them from their own ReleaseHandle.
 * SuppressUnmanagedCodeSecurity drops the per-call stack walk for unmanaged code permission.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace IxriVan.Crypto.CryptoAPI
{
    using BOOL = UInt32;

    [SuppressUnmanagedCodeSecurity]
    internal abstract class CAPISafe : CAPINative
    {
        /// <summary>
        /// pvCtrlPara is passed as a raw pointer, so the caller keeps whatever it points to alive
        /// until the call returns.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool
            CertControlStore(
                [In] SafeCertStoreHandle hCertStore,
                [In] UInt32 dwFlags,
                [In] UInt32 dwCtrlType,
                [In] IntPtr pvCtrlPara);

        /// <summary>
        /// The returned CRL context is wrapped so that CertFreeCRLContext releases it. A null
        /// result gives an invalid wrapper, with the reason in the last Win32 error. cbCrlEncoded
        /// must match the bytes held in pbCrlEncoded.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern SafeCrlContextHandle
            CertCreateCRLContext(
                [In] UInt32 dwCertEncodingType,
                [In] SafeLocalAllocHandle pbCrlEncoded,
                [In] UInt32 cbCrlEncoded);

        /// <summary>
        /// Returns a second reference to the same certificate context, owned by the new wrapper and
        /// released independently of pCertContext.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern SafeCertContextHandle
            CertDuplicateCertificateContext(
                [In] IntPtr pCertContext);

        /// <summary>
        /// The memory comes back already wrapped, so LocalFree runs on disposal. sizetdwBytes is an
        /// IntPtr so that it matches the native SIZE_T width in 32- and 64-bit processes.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern SafeLocalAllocHandle
            LocalAlloc(
                [In] UInt32 uFlags,
                [In] IntPtr sizetdwBytes);

        /// <summary>
        /// The Unicode CharSet binds the W entry point. hProv is ref so the marshaler can write
        /// back a wrapper that owns the newly acquired provider context.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected internal static extern bool CryptAcquireContext
        (
            [Out, In]ref SafeProvHandle hProv,
            [In, MarshalAs(UnmanagedType.LPWStr)] String pszContainer,
            [In, MarshalAs(UnmanagedType.LPWStr)] String pszProvider,
            [In]UInt32 dwProvType,
            [In]UInt32 dwFlags
        );

        /// <summary>
        /// pbData and pdwDataLen are raw pointers. The caller usually passes a zero pbData first to
        /// learn the size in *pdwDataLen, then allocates that many bytes and calls again.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected internal static extern bool CryptGetProvParam
        (
            [In]SafeProvHandle hProv,
            [In]UInt32 dwParam,
            [In]IntPtr pbData,
            [In]IntPtr pdwDataLen,
            [In]UInt32 dwFlags
        );

        /// <summary>
        /// Takes a raw IntPtr rather than a SafeProvHandle, because SafeProvHandle.ReleaseHandle
        /// calls it with the value it wraps. The reliability contract allows it inside that
        /// constrained release path.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        [SuppressUnmanagedCodeSecurity]
        protected internal static extern bool CryptReleaseContext
        (
            [In]
            IntPtr hProv,
            [In]UInt32 dwFlags
        );

        /// <summary>
        /// phHash is ref so that a SafeHashHandle owning the new hash object is written back. An
        /// unkeyed hash needs a zero hKey, which SafeKeyHandle.InvalidHandle supplies.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected internal static extern bool CryptCreateHash
        (
            [In]SafeProvHandle hProv,
            [In]UInt32 Algid,
            [In]SafeKeyHandle hKey,
            [In]UInt32 dwFlags,
            [In, Out]ref SafeHashHandle phHash
        );

        /// <summary>
        /// dwDataLen counts the bytes at pbData, and that memory must stay allocated until the call
        /// returns.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected internal static extern bool CryptHashData
        (
            [In]SafeHashHandle hHash,
            [In]IntPtr pbData,
            [In]UInt32 dwDataLen,
            [In]UInt32 dwFlags
        );

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected internal static extern bool CryptGetHashParam
        (
            [In]SafeHashHandle hHash,
            [In]UInt32 dwParam,
            [In]IntPtr pbData,
            [In]IntPtr pdwDataLen,
            [In]UInt32 dwFlags
        );

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected internal static extern bool CryptSetHashParam
        (
            [In]SafeHashHandle hHash,
            [In]UInt32 dwParam,
            [In]IntPtr pbData,
            [In]UInt32 dwFlags
        );

        /// <summary>
        /// Like CryptReleaseContext, it takes the raw value so that SafeHashHandle.ReleaseHandle
        /// can call it on the handle it wraps.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        [SuppressUnmanagedCodeSecurity]
        protected internal static extern bool CryptDestroyHash
        (
            [In]IntPtr hHash
        );

        /// <summary>
        /// Writes back a wrapper for the key pair of the given spec in the provider's container, so
        /// CryptDestroyKey later frees that key handle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected internal static extern bool CryptGetUserKey
        (
            [In]SafeProvHandle hProv,
            [In]UInt32 dwKeySpec,
            [In, Out]ref SafeKeyHandle phUserKey
        );

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected internal static extern bool CryptGetKeyParam
        (
            [In]SafeKeyHandle hKey,
            [In]UInt32 dwParam,
            [In]IntPtr pbData,
            [In]IntPtr pdwDataLen,
            [In]UInt32 dwFlags
        );

        /// <summary>
        /// pbData holds a key blob of dwDataLen bytes. hPubKey is needed only when the blob is
        /// encrypted; otherwise a zero handle is passed.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected internal static extern bool CryptImportKey
        (
            [In]SafeProvHandle hProv,
            [In]IntPtr pbData,
            [In]UInt32 dwDataLen,
            [In]SafeKeyHandle hPubKey,
            [In]UInt32 dwFlags,
            [In, Out]ref SafeKeyHandle phKey
        );

        /// <summary>
        /// Raw IntPtr for the same reason as CryptDestroyHash, here on behalf of
        /// SafeKeyHandle.ReleaseHandle.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        [SuppressUnmanagedCodeSecurity]
        protected internal static extern bool CryptDestroyKey
        (
            [In]IntPtr hKey
        );

        /// <summary>
        /// The signature buffer uses the same two-step sizing through pdwSigLen, and sDescription
        /// is marshaled as a wide string.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected internal static extern bool CryptSignHash
        (
            [In]SafeHashHandle hHash,
            [In]UInt32 dwKeySpec,
            [In, MarshalAs(UnmanagedType.LPWStr)] String sDescription,
            [In]UInt32 dwFlags,
            [In]IntPtr pbSignature,
            [In]IntPtr pdwSigLen
        );

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected internal static extern bool CryptVerifySignature
        (
            [In]SafeHashHandle  hHash,
            [In]IntPtr pbSignature,
            [In]UInt32 dwSigLen,
            [In]SafeKeyHandle hPubKey,
            [In, MarshalAs(UnmanagedType.LPWStr)] String sDescription,
            [In]UInt32 dwFlags
        );

        /// <summary>
        /// pInfo points to a public key info structure. The imported key belongs to hProv and is
        /// returned wrapped in phKey.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected internal static extern bool CryptImportPublicKeyInfo
        (
            [In]SafeProvHandle hProv,
            [In]UInt32 dwCertEncodingType,
            [In]IntPtr pInfo,
            [In, Out]ref SafeKeyHandle phKey
        );

        /// <summary>
        /// pcbInfo follows the same two-step sizing: a zero pInfo returns the needed size.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected internal static extern bool CryptExportPublicKeyInfo
        (
            [In]SafeProvHandle hProv,
            [In]UInt32 dwKeySpec,
            [In]UInt32 dwCertEncodingType,
            [In]IntPtr pInfo,
            [In]IntPtr pcbInfo
        );

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected internal static extern bool CryptHashPublicKeyInfo
        (
            [In]SafeProvHandle hProv,
            [In]UInt32 Algid,
            [In]UInt32 dwFlags,
            [In]UInt32 dwCertEncodingType,
            [In]IntPtr pInfo,
            [In]IntPtr pbComputedHash,
            [In]IntPtr pcbComputedHash
        );

        /// <summary>
        /// Takes a raw context pointer, so the caller must keep the owning wrapper alive across the
        /// call. The property is sized through pcbData in the same two-step way.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        protected internal static extern bool CertGetCertificateContextProperty
        (
            [In]IntPtr pCertContext,
            [In]UInt32 dwPropId,
            [In]IntPtr pvData,
            [In]IntPtr pcbData
        );

        /// <summary>
        /// Fills phCryptProv and pdwKeySpec with the certificate's private key provider and key
        /// spec. pfCallerFreeProv reports whether the caller is expected to release that provider.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        protected internal static extern bool CryptAcquireCertificatePrivateKey
        (
            [In]SafeCertContextHandle pCert,
            [In]UInt32 dwFlags,
            [In]IntPtr pvReserved,
            [In, Out]ref SafeProvHandle phCryptProv,
            [In, Out]ref UInt32 pdwKeySpec,
            [In, Out]ref bool pfCallerFreeProv
        );

        /// <summary>
        /// Without a CharSet, pszProvName is marshaled as Ansi. The caller steps dwIndex up from
        /// zero until the call returns false, sizing pszProvName through pcbProvName.
        /// </summary>
        [DllImport("advapi32.dll")]
        protected internal static extern bool CryptEnumProviders(
        Int32 dwIndex,
        IntPtr pdwReserved,
        Int32 dwFlags,
        ref UInt32 pdwProvType,
        StringBuilder pszProvName,
        ref Int32 pcbProvName);
    }
}
