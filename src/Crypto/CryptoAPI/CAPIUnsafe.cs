/*
 * Adds crypt32 and cryptui imports for opening certificate stores, adding CRLs to a store and
 * showing the certificate viewer dialog. It derives from CAPISafe, so one type name reaches these
 * imports and all inherited ones.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace IxriVan.Crypto.CryptoAPI
{
    using BOOL = UInt32;
    
    [SuppressUnmanagedCodeSecurity]
    internal abstract class CAPIUnsafe : CAPISafe
    {
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected internal static extern bool
            CertAddCRLContextToStore(
                [In] SafeCertStoreHandle hCertStore,
                [In] SafeCrlContextHandle pCrlContext,
                [In] UInt32 dwAddDisposition,
                [In, Out] SafeCrlContextHandle ppStoreContext);

        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        protected internal static extern bool
            CertAddCRLLinkToStore(
                [In] SafeCertStoreHandle hCertStore,
                [In] SafeCrlContextHandle pCrlContext,
                [In] UInt32 dwAddDisposition,
                [In, Out] SafeCrlContextHandle ppStoreContext);

        /// <summary>
        /// lpszStoreProvider is an IntPtr because store providers can be given as predefined
        /// integer identifiers as well as string pointers. The returned store is wrapped so that
        /// CertCloseStore runs on release.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        protected internal static extern SafeCertStoreHandle
            CertOpenStore(
                [In] IntPtr lpszStoreProvider,
                [In] UInt32 dwMsgAndCertEncodingType,
                [In] IntPtr hCryptProv,
                [In] UInt32 dwFlags,
                [In] String pvPara);

        /// <summary>
        /// The explicit W name binds the Unicode dialog. LPStruct passes ViewInfo as a pointer to
        /// the structure, and pfPropertiesChanged is a raw pointer the caller supplies.
        /// </summary>
        [DllImport("cryptui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        protected internal static extern bool
        CryptUIDlgViewCertificateW (
                [In, MarshalAs (UnmanagedType.LPStruct)] CAPIBase.CRYPTUI_VIEWCERTIFICATE_STRUCTW ViewInfo,
                [In, Out] IntPtr pfPropertiesChanged);
    }
}
