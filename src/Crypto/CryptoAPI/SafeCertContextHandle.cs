/*
 * Wraps each kind of native CryptoAPI handle in a SafeHandleZeroOrMinusOneIsInvalid subclass:
 * certificate contexts, stores, CRL contexts, hashes, keys, LocalAlloc memory and provider
 * contexts. The runtime then frees them on dispose or finalization. A wrapper is made either by
 * the P/Invoke marshaler through its private parameterless constructor, or from an existing
 * pointer. InvalidHandle hands out a fresh zero-valued wrapper each time. ReleaseHandle logs the
 * value and calls the matching free function, either a private extern declared in the class or a
 * raw-IntPtr import in CAPISafe, and returns its result to the runtime.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32.SafeHandles;

namespace IxriVan.Crypto.CryptoAPI
{
    internal sealed class SafeCertContextHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Declared privately with a reliability contract because ReleaseHandle runs in a
        /// constrained region where this call must not corrupt state.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        [SuppressUnmanagedCodeSecurity]
        static extern
        bool
        CertFreeCertificateContext(
            IntPtr pCertContext);

        /// <summary>
        /// The marshaler uses this constructor to create the wrapper when a native call returns a
        /// certificate context.
        /// </summary>
        private SafeCertContextHandle() : base(true) { }

        internal SafeCertContextHandle(IntPtr handle)
            : base(true)
        {
            // A value of zero or -1 makes IsInvalid true, so ReleaseHandle is never called for it.
            SetHandle(handle);
        }

        internal static SafeCertContextHandle InvalidHandle
        {
            // Each access builds a new zero wrapper, so disposing it frees nothing and affects no
            // other caller.
            get { return new SafeCertContextHandle(IntPtr.Zero); }
        }

        protected override bool ReleaseHandle()
        {
            Log.Debug(String.Format("SafeCertContextHandle.ReleaseHandle: CertFreeCertificateContext. handle = {0}", handle));
            return CertFreeCertificateContext(handle);
        }
    }

    internal sealed class SafeCertStoreHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("crypt32.dll", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        private static extern bool CertCloseStore(IntPtr hCertStore, UInt32 dwFlags);

        private SafeCertStoreHandle(): base(true) {}
        internal SafeCertStoreHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        internal static SafeCertStoreHandle InvalidHandle
        {
            get { return new SafeCertStoreHandle(IntPtr.Zero); }
        }

        protected override bool ReleaseHandle()
        {
            Log.Debug(String.Format("SafeCertStoreHandle.ReleaseHandle: CertCloseStore. handle = {0}", handle));
            // No close flags are passed, so the result reports only whether CertCloseStore
            // succeeded.
            return CertCloseStore(handle, 0);
        }
    }

    internal sealed class SafeCrlContextHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("crypt32.dll", SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        static extern bool CertFreeCRLContext(IntPtr pCrlContext);

        private SafeCrlContextHandle(): base(true) {}
        internal SafeCrlContextHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        internal static SafeCrlContextHandle InvalidHandle
        {
            get { return new SafeCrlContextHandle(IntPtr.Zero); }
        }

        protected override bool ReleaseHandle()
        {
            Log.Debug(String.Format("SafeCrlContextHandle.ReleaseHandle: CertFreeCRLContext. handle = {0}", handle));
            return CertFreeCRLContext(handle);
        }
    }

    internal sealed class SafeHashHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeHashHandle() : base(true) { }

        /// <summary>
        /// Private, so code outside this class cannot wrap an arbitrary pointer. Instances come
        /// from the marshaler through CryptCreateHash's ref parameter, or from InvalidHandle.
        /// </summary>
        private SafeHashHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        internal static SafeHashHandle InvalidHandle
        {
            get { return new SafeHashHandle(IntPtr.Zero); }
        }

        protected override bool ReleaseHandle()
        {
            Log.Debug(String.Format("SafeHashHandle.ReleaseHandle: CryptDestroyHash. hashHandle = {0}", handle));
            // Calls CAPISafe's IntPtr import with the wrapped value; passing this SafeHandle
            // itself while it is being released would not work.
            return CAPISafe.CryptDestroyHash(handle);
        }
    }

    internal sealed class SafeKeyHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeKeyHandle() : base(true) { }

        /// <summary>
        /// Private for the same reason as in SafeHashHandle. Keys arrive through the ref parameters
        /// of CryptGetUserKey, CryptImportKey and CryptImportPublicKeyInfo.
        /// </summary>
        private SafeKeyHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        internal static SafeKeyHandle InvalidHandle
        {
            get { return new SafeKeyHandle(IntPtr.Zero); }
        }

        protected override bool ReleaseHandle()
        {
            Log.Debug(String.Format("SafeKeyHandle.ReleaseHandle: CryptDestroyKey. keyHandle = {0}", handle));
            return CAPISafe.CryptDestroyKey(handle);
        }
    }

    internal sealed class SafeLocalAllocHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        [SuppressUnmanagedCodeSecurity]
        private static extern IntPtr LocalFree(IntPtr hMem);

        private SafeLocalAllocHandle(): base(true) {}
        internal SafeLocalAllocHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        internal static SafeLocalAllocHandle InvalidHandle
        {
            get { return new SafeLocalAllocHandle(IntPtr.Zero); }
        }

        protected override bool ReleaseHandle()
        {
            Log.Debug(String.Format("SafeLocalAllocHandle.ReleaseHandle: LocalFree. handle = {0}", handle));
            // A non-null return means the block was not freed, which the runtime sees as a failed
            // release.
            return (LocalFree(handle) == IntPtr.Zero); // It return NULL on success.
        }
    }

    internal sealed class SafeProvHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        private SafeProvHandle() : base(true) { }
        internal SafeProvHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        internal static SafeProvHandle InvalidHandle
        {
            get { return new SafeProvHandle(IntPtr.Zero); }
        }

        protected override bool ReleaseHandle()
        {
            Log.Debug(String.Format("SafeProvHandle.ReleaseHandle: CryptReleaseContext. provHandle = {0}", handle));
            // dwFlags is passed as zero, the only value CryptReleaseContext accepts.
            return CAPISafe.CryptReleaseContext(handle, 0);
        }
    }
}
