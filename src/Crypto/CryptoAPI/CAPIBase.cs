/*
 * Managed mirrors of CryptoAPI flags and structures for the P/Invoke code. Sequential layout keeps
 * the fields in native order, so each struct can be passed to or filled by native calls unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace IxriVan.Crypto.CryptoAPI
{
    /// <summary>
    /// Значения констант и структур CryptoAPI из wincrypt.h и cryptuiapi.h. DWORD здесь 32-битный.
    /// </summary>
    internal abstract class CAPIBase
    {
        /// <summary>
        /// The algorithm class sits in bit 13 and up: 4 &lt;&lt; 13 = 0x8000.
        /// </summary>
        internal const uint ALG_CLASS_HASH = (4 << 13);
        internal const uint ALG_TYPE_ANY = 0;
        internal const uint CRYPT_VERIFYCONTEXT = 0xF0000000;
        internal const uint CRYPT_FIRST = 1;
        internal const uint CRYPT_NEXT = 2;
        internal const uint PP_ENUMCONTAINERS = 2;
        internal const uint PROV_RSA_FULL = 1;
        internal const uint AT_SIGNATURE = 2;
        internal const uint HP_HASHVAL = 2;
        internal const uint X509_ASN_ENCODING = 0x00000001;
        internal const uint PKCS_7_ASN_ENCODING = 0x00010000;
        internal const uint CRYPT_ACQUIRE_USE_PROV_INFO_FLAG = 0x00000002;
        internal const uint CRYPT_ACQUIRE_COMPARE_KEY_FLAG = 0x00000004;
        /// <summary>
        /// The store location goes in the high word of the flags: 1 &lt;&lt; 16 = 0x10000 here, and
        /// 2 &lt;&lt; 16 = 0x20000 for the local machine below.
        /// </summary>
        internal const uint CERT_SYSTEM_STORE_CURRENT_USER = (1 << 16);
        internal const uint CERT_SYSTEM_STORE_LOCAL_MACHINE = (2 << 16);
        internal const uint CERT_STORE_CTRL_COMMIT = 3;

        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPTOAPI_BLOB
        {
            internal uint cbData;
            /// <summary>
            /// Points to native memory whose length in bytes is cbData; nothing in this struct
            /// frees it.
            /// </summary>
            internal IntPtr pbData;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPT_ALGORITHM_IDENTIFIER
        {
            /// <summary>
            /// Marshalled as a null-terminated ANSI string to match the narrow object identifier
            /// field.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            internal string pszObjId;
            internal CRYPTOAPI_BLOB Parameters;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CRYPT_BIT_BLOB
        {
            internal uint cbData;
            internal IntPtr pbData;
            /// <summary>
            /// Number of padding bits in the last byte of pbData.
            /// </summary>
            internal uint cUnusedBits;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct CERT_PUBLIC_KEY_INFO
        {
            internal CRYPT_ALGORITHM_IDENTIFIER Algorithm;
            internal CRYPT_BIT_BLOB PublicKey;
        }

        /// <summary>
        /// A class rather than a struct, so it is passed to native code by reference; the Unicode
        /// charset makes szTitle a wide string for the W entry point.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal class CRYPTUI_VIEWCERTIFICATE_STRUCTW
        {
            /// <summary>
            /// Must hold the marshalled size of this class, for example from Marshal.SizeOf, before
            /// the structure is handed to native code.
            /// </summary>
            internal uint dwSize;
            internal IntPtr hwndParent;
            internal uint dwFlags;
            internal string szTitle;
            internal IntPtr pCertContext;
            internal IntPtr rgszPurposes;
            internal uint cPurposes;
            internal IntPtr pCryptProviderData;
            /// <summary>
            /// A bool field marshals by default as a four-byte Win32 BOOL, which matches the native
            /// layout.
            /// </summary>
            internal bool fpCryptProviderDataTrustedUsage;
            internal uint idxSigner;
            internal uint idxCert;
            internal bool fCounterSigner;
            internal uint idxCounterSigner;
            internal uint cStores;
            internal IntPtr rghStores;
            internal uint cPropSheetPages;
            internal IntPtr rgPropSheetPages;
            internal uint nStartPage;
        }
    }

    /// <summary>
    /// Те же константы CAPIBase под именем, которым пользуется Bign_AvCSP.
    /// </summary>
    internal abstract class CAPIConstants : CAPIBase
    {
    }
}
