using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace IxriVan.Crypto.CryptoAPI
{
    /// <summary>
    /// Реализация вспомогательных функций
    /// </summary>
    internal static class Utils
    {
        #region обработка строк

        /// <summary>
        /// Перевод шестнадцатеричного числа представленного в ASCII в число 
        /// </summary>
        /// <param name="val">ASCII символ шестнадцатеричного числа</param>
        /// <returns></returns>
        internal static byte HexToByte(char val)
        {
            // Maps one ASCII hex digit, in either case, to its value 0..15. Any other character
            // yields 0xff, which callers can test for.
            if ((val <= '9') && (val >= '0'))
                return (byte)(val - '0');
            else if ((val >= 'a') && (val <= 'f'))
                return (byte)(val - 'a' + 10);
            else if ((val >= 'A') && (val <= 'F'))
                return (byte)(val - 'A' + 10);
            else
                return 0xff;
        }
        /// <summary>
        /// Перевод массива шестнадцатеричных чисел представленных в ASCII 
        /// в число. При этом пробелы удаляются
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        internal static byte[] DecodeHexString(String s)
        {
            // Whitespace is removed first, so "1f a0" decodes like "1fa0". A null string is not
            // accepted.
            String tmp = DiscardWhiteSpaces(s);
            // Two digits make one byte. With an odd digit count the last digit is ignored, so
            // "1fa" gives one byte.
            uint sLen = (uint)tmp.Length / 2;
            byte[] sArray = new byte[sLen];
            int i = 0;
            for (int j = 0; j < sLen; j++)
            {
                // The first digit of each pair is the high nibble: "1FA0" becomes {0x1F, 0xA0}.
                sArray[j] = (byte)((HexToByte(tmp[i]) << 4) | HexToByte(tmp[i + 1]));
                i += 2;
            }
            return sArray;
        }
        /// <summary>
        /// Перевод массива шестнадцатеричных чисел представленных в ASCII 
        /// в число. При этом пробелы удаляются
        /// Происходит перевод в прямом порядке байтов
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        internal static byte[] DecodeHexStringToInt(String s)
        {
            // Same input rules as DecodeHexString, but the byte order is reversed.
            String tmp = DiscardWhiteSpaces(s);
            int sLen = tmp.Length / 2;
            byte[] sArray = new byte[sLen];
            int j = 0;
            // The first pair of digits goes to the last array slot, so "1FA0" becomes {0xA0,
            // 0x1F}. EncodeHexStringFromInt reverses this back.
            for (int i = sLen - 1; i >= 0; i--)
            {
                sArray[i] = (byte)((HexToByte(tmp[j]) << 4) | HexToByte(tmp[j + 1]));
                j += 2;
            }
            return sArray;
        }
        /// <summary>
        /// Удаление пробелов в строке
        /// </summary>
        /// <param name="inputBuffer"></param>
        /// <returns></returns>
        internal static String DiscardWhiteSpaces(String inputBuffer)
        {
            // Strips the whole string. Reading Length means a null string is not accepted.
            return (DiscardWhiteSpaces(inputBuffer, 0, inputBuffer.Length));
        }
        /// <summary>
        /// Удаление пробелов в строке
        /// </summary>
        /// <param name="inputBuffer"></param>
        /// <param name="inputOffset"></param>
        /// <param name="inputCount"></param>
        /// <returns></returns>
        internal static String DiscardWhiteSpaces(String inputBuffer, int inputOffset, int inputCount)
        {
            // The first pass only counts whitespace, so the output array can be sized exactly
            // before the second pass copies.
            int iCount = 0;
            for (int i = 0; i < inputCount; i++)
                if (Char.IsWhiteSpace(inputBuffer[inputOffset + i])) iCount++;

            // Any char.IsWhiteSpace character counts, including tabs and line breaks, not just
            // spaces.
            char[] rgbOut = new char[inputCount - iCount];
            int iCount1 = 0;
            for (int i = 0; i < inputCount; i++)
                if (!Char.IsWhiteSpace(inputBuffer[inputOffset + i])) rgbOut[iCount1++] = (inputBuffer[inputOffset + i]);

            return new String(rgbOut);
        }
        /// <summary>
        /// Перевод массива байтов в строку с шестнадцатеричными числами
        /// </summary>
        /// <param name="sArray"></param>
        /// <returns></returns>
        internal static String EncodeHexString(byte[] sArray)
        {
            // A null array gives a null string rather than an exception.
            if (sArray == null) return null;

            return EncodeHexString(sArray, 0, (uint)sArray.Length);
        }
        /// <summary>
        /// Перевод массива байтов начиная с отступа start и заканчивая end в строку
        /// с шестнадцатеричными числами
        /// </summary>
        /// <remarks>
        /// Сделано на основе: http://www.codeguru.com/forum/archive/index.php/t-321143.html
        /// </remarks>
        /// <param name="sArray"></param>
        /// <returns></returns>
        internal static String EncodeHexString(byte[] sArray, uint start, uint end)
        {
            if (sArray == null)
                return null;
            // The range is [start, end), with end exclusive. start must not exceed end, because
            // the uint subtraction would wrap. Two chars are emitted per byte.
            char[] hexOrder = new char[(end - start) * 2];

            uint digit;
            for (uint i = start, j = 0; i < end; i++)
            {
                // High nibble first, in uppercase: {0x1F, 0xA0} gives "1FA0".
                digit = (uint)((sArray[i] & 0xf0) >> 4);
                hexOrder[j++] = hexValues[digit];
                digit = (uint)(sArray[i] & 0x0f);
                hexOrder[j++] = hexValues[digit];
            }
            return new String(hexOrder);
        }
        /// <summary>
        /// Перевод массива байтов начиная с отступа start и заканчивая end в строку с шестнадцатеричными числами
        /// Массив байтов представлен в обратном порядке
        /// </summary>
        /// <remarks>
        /// Сделано на основе: http://www.codeguru.com/forum/archive/index.php/t-321143.html
        /// </remarks>
        /// <param name="sArray"></param>
        /// <returns></returns>
        internal static String EncodeHexStringFromInt(byte[] sArray)
        {
            // Encodes the whole array in reverse byte order.
            return EncodeHexStringFromInt(sArray, 0, (uint)sArray.Length);
        }
        /// <summary>
        /// Перевод массива байтов начиная с отступа start и заканчивая end в строку с шестнадцатеричными числами
        /// Массив байтов представлен в обратном порядке
        /// </summary>
        /// <remarks>
        /// Сделано на основе: http://www.codeguru.com/forum/archive/index.php/t-321143.html
        /// </remarks>
        /// <param name="sArray"></param>
        /// <returns></returns>
        internal static String EncodeHexStringFromInt(byte[] sArray, uint start, uint end)
        {
            if (sArray == null)
                return null;
            // Same range rule as EncodeHexString: [start, end) with start no greater than end.
            char[] hexOrder = new char[(end - start) * 2];
            uint digit;
            // Walks from end-1 down to start. The post-decrement tests before stepping, so a start
            // of 0 ends without the uint wrapping: {0x1F, 0xA0} gives "A01F".
            for (uint i = end, j = 0; i-- > start; )
            {
                digit = (uint)((sArray[i] & 0xf0) >> 4);
                hexOrder[j++] = hexValues[digit];
                digit = (uint)(sArray[i] & 0x0f);
                hexOrder[j++] = hexValues[digit];
            }
            return new String(hexOrder);
        }
        #endregion

        /// <summary>
        /// 16-ричные цифры в ASCII
        /// </summary>
        private static readonly char[] hexValues = "0123456789ABCDEF".ToCharArray();
        /// <summary>
        /// Выделяет память из кучи процесса
        /// </summary>
        /// <param name="uFlags"></param>
        /// <param name="sizetdwBytes"></param>
        /// <returns></returns>
        internal static SafeLocalAllocHandle LocalAlloc(uint uFlags, IntPtr sizetdwBytes)
        {
            // Turns a null or invalid native handle into OutOfMemoryException, so callers never
            // receive an unusable handle.
            SafeLocalAllocHandle handle = CAPI.LocalAlloc(uFlags, sizetdwBytes);
            if ((handle == null) || (handle.IsInvalid))
                throw new OutOfMemoryException();
            return handle;
        }
        /// <summary>
        /// Переводит массив данных в неуправляемый объект
        /// </summary>
        /// <param name="managed"></param>
        /// <returns></returns>
        internal static SafeLocalAllocHandle ByteToPtr(byte[] managed)
        {
            // Copies all bytes into a new native block. The caller owns the returned handle and
            // must dispose it to free the block.
            SafeLocalAllocHandle handle = LocalAlloc(0, new IntPtr(managed.Length));
            Marshal.Copy(managed, 0, handle.DangerousGetHandle(), managed.Length);
            return handle;
        }
        /// <summary>
        /// Переводит часть массива данных в неуправляемый объект
        /// </summary>
        /// <param name="managed"></param>
        /// <returns></returns>
        internal static SafeLocalAllocHandle ByteToPtr(byte[] managed, int offset, int count)
        {
            // Copies only managed[offset .. offset+count). The block is exactly count bytes long.
            SafeLocalAllocHandle handle = LocalAlloc(0, new IntPtr(count));
            Marshal.Copy(managed, offset, handle.DangerousGetHandle(), count);
            return handle;
        }
        /// <summary>
        /// Переводит неуправляемый объект в массив данных
        /// </summary>
        /// <param name="unmanaged"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        internal static byte[] PtrToByte(IntPtr unmanaged, uint size)
        {
            // size bytes are read from unmanaged, which must point to at least that many readable
            // bytes.
            byte[] arr = new byte[size];
            Marshal.Copy(unmanaged, arr, 0, arr.Length);
            return arr;
        }
        /// <summary>
        /// Добавить CRL в хранилище сертификатов
        /// </summary>
        /// <param name="crl"></param>
        /// <param name="storeName"></param>
        /// <param name="storeLocation"></param>
        internal static void AddCrlToStore(byte[] crl, StoreName storeName, StoreLocation storeLocation)
        {
            // Converts the enum to the system store name string that CertOpenStore expects.
            AddCrlToStore(crl, GetStoreName(storeName), storeLocation);
        }
        /// <summary>
        /// Добавить CRL в хранилище сертификатов
        /// </summary>
        /// <param name="crl">crl в виде массива байтов</param>
        /// <param name="storeName">Имя хранилища сертификатов</param>
        /// <param name="storeLocation">Местонахождение хранилища сертификатов</param>
        internal static void AddCrlToStore(byte[] crl, string storeName, StoreLocation storeLocation)
        {
            // Asserts store permission so that callers further up the stack are not checked for
            // it.
            new StorePermission(StorePermissionFlags.AllFlags).Assert();

            // The store is opened by name under the local machine's system stores for
            // StoreLocation.LocalMachine, otherwise under the current user's.
            SafeCertStoreHandle safeCertStoreHandle = CAPI.CertOpenStore((IntPtr)(13), CAPIBase.X509_ASN_ENCODING | CAPIBase.PKCS_7_ASN_ENCODING, IntPtr.Zero, storeLocation == StoreLocation.LocalMachine ? CAPIBase.CERT_SYSTEM_STORE_LOCAL_MACHINE : CAPIBase.CERT_SYSTEM_STORE_CURRENT_USER, storeName);
            if ((safeCertStoreHandle == null) || (safeCertStoreHandle.IsInvalid))
            {
                Log.Debug(String.Format("Utils.AddCrlToStore: CertOpenStore failed. storeName = {0}", storeName));
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            Log.Debug(String.Format("Utils.AddCrlToStore: CertOpenStore succeded. storeName = {0}, storeHandle = {1}", storeName, safeCertStoreHandle.DangerousGetHandle()));

            // From MSDN:
            // The objects in a store retrieved by using the CertOpenStore function that supports update operations 
            // are not updated in the physical store until the free function CertCloseStore or 
            // CertControlStore Function with the CERT_STORE_CTRL_COMMIT value is called.
            if (!(CAPISafe.CertControlStore(safeCertStoreHandle,
                                           0 /*dwFlags*/,
                                           CAPIBase.CERT_STORE_CTRL_COMMIT,
                                           IntPtr.Zero)))
                Log.Debug(String.Format("Utils.AddCrlToStore: CertControlStore failed. storeName = {0}, storeHandle = {1}", storeName, safeCertStoreHandle.DangerousGetHandle()));
            Log.Debug(String.Format("Utils.AddCrlToStore: CertControlStore succeded. storeName = {0}, storeHandle = {1}", storeName, safeCertStoreHandle.DangerousGetHandle()));

            // Encoding flags must match those used when opening the store.
            Log.Debug(String.Format("Utils.AddCrlToStore: CertCreateCRLContext. storeHandle = {0}, size = {1}", safeCertStoreHandle.DangerousGetHandle(), crl.Length));
            SafeCrlContextHandle safeCrlContext = CAPISafe.CertCreateCRLContext(CAPIBase.X509_ASN_ENCODING | CAPIBase.PKCS_7_ASN_ENCODING, ByteToPtr(crl), (uint)crl.Length);
            if ((safeCrlContext == null) || (safeCrlContext.IsInvalid))
            {
                Log.Debug(String.Format("Utils.AddCrlToStore: CertCreateCRLContext failed. storeHandle = {0}, size = {1}", safeCertStoreHandle.DangerousGetHandle(), crl.Length));
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            Log.Debug(String.Format("Utils.AddCrlToStore: CertCreateCRLContext succeded. storeHandle = {0}, size = {1}", safeCertStoreHandle.DangerousGetHandle(), crl.Length));

            // An existing matching CRL in the store is replaced, so importing the same list again
            // does not fail.
            if (!(CAPI.CertAddCRLContextToStore(safeCertStoreHandle, safeCrlContext, CAPI.CERT_STORE_ADD_REPLACE_EXISTING, SafeCrlContextHandle.InvalidHandle)))
            {
                Log.Debug(String.Format("Utils.AddCrlToStore: CertAddCRLContextToStore failed. storeHandle = {0}, crlContext = {1}", safeCertStoreHandle.DangerousGetHandle(), safeCrlContext.DangerousGetHandle()));
                throw new CryptographicException(Marshal.GetLastWin32Error());
            }
            Log.Debug(String.Format("Utils.AddCrlToStore: CertAddCRLContextToStore succeded. storeHandle = {0}, crlContext = {1}", safeCertStoreHandle.DangerousGetHandle(), safeCrlContext.DangerousGetHandle()));

            // Disposing closes the store handle. Changes held only in the open handle are written
            // to the physical store when it closes.
            if ((safeCertStoreHandle != null) && (!safeCertStoreHandle.IsClosed))
                safeCertStoreHandle.Dispose();

            return;
        }

        /// <summary>
        /// Returns the system store names. CertificateAuthority maps to "CA", not to the enum name.
        /// </summary>
        private static string GetStoreName(StoreName storeName)
        {
            switch (storeName)
            {
                case StoreName.AddressBook:
                    return "AddressBook";
                case StoreName.AuthRoot:
                    return "AuthRoot";
                case StoreName.CertificateAuthority:
                    return "CA";
                case StoreName.Disallowed:
                    return "Disallowed";
                case StoreName.My:
                    return "My";
                case StoreName.Root:
                    return "Root";
                case StoreName.TrustedPeople:
                    return "TrustedPeople";
                case StoreName.TrustedPublisher:
                    return "TrustedPublisher";
                default:
                    // Any value not listed, including undefined casts of StoreName, is rejected.
                    throw new ArgumentException("Arg_EnumIllegalVal", "storeName");
            }
        }

        /// <summary>
        /// Отображение сертификата в диалоговом окне
        /// </summary>
        /// <param name="certificate"></param>
        public static void DisplayCertificate(X509Certificate2 certificate)
        {
            // Passing IntPtr.Zero as the parent gives a dialog with no owner window.
            if (certificate == null) throw new ArgumentNullException("certificate");

            using (SafeCertContextHandle safeCertContext = GetCertContext(certificate))
                DisplayX509Certificate(safeCertContext, IntPtr.Zero);
        }

        /// <summary>
        /// Отображение сертификата в диалоговом окне
        /// </summary>
        /// <param name="certificate"></param>
        /// <param name="hwndParent"></param>
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        [SecurityPermission(SecurityAction.InheritanceDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        public static void DisplayCertificate(X509Certificate2 certificate, IntPtr hwndParent)
        {
            if (certificate == null) throw new ArgumentNullException("certificate");

            using (SafeCertContextHandle safeCertContext = GetCertContext(certificate))
                DisplayX509Certificate(safeCertContext, hwndParent);
        }

        /// <summary>
        /// Отображение сертификата в диалоговом окне
        /// </summary>
        /// <param name="safeCertContext"></param>
        /// <param name="hwndParent"></param>
        private static void DisplayX509Certificate(SafeCertContextHandle safeCertContext, IntPtr hwndParent)
        {
            // GetCertContext may return an invalid handle. It is rejected here before any native
            // call.
            if (safeCertContext.IsInvalid)
                throw new CryptographicException("Cryptography_InvalidHandle", "safeCertContext");

            int dwErrorCode = 0;
            CAPIBase.CRYPTUI_VIEWCERTIFICATE_STRUCTW viewInfo = new CAPIBase.CRYPTUI_VIEWCERTIFICATE_STRUCTW();
            // The native side checks dwSize against the structure it expects, so it must equal the
            // marshaled size.
            viewInfo.dwSize = (uint)Marshal.SizeOf(viewInfo);
            viewInfo.hwndParent = hwndParent;
            viewInfo.dwFlags = 0x00000800;
            // The fields that follow are zeroed explicitly: no extra stores, purposes, signer data
            // or extra pages. The dialog opens on the first page.
            viewInfo.szTitle = null;
            viewInfo.pCertContext = safeCertContext.DangerousGetHandle();
            viewInfo.rgszPurposes = IntPtr.Zero;
            viewInfo.cPurposes = 0U;
            viewInfo.pCryptProviderData = IntPtr.Zero;
            viewInfo.fpCryptProviderDataTrustedUsage = false;
            viewInfo.idxSigner = 0U;
            viewInfo.idxCert = 0U;
            viewInfo.fCounterSigner = false;
            viewInfo.idxCounterSigner = 0U;
            viewInfo.cStores = 0U;
            viewInfo.rghStores = IntPtr.Zero;
            viewInfo.cPropSheetPages = 0U;
            viewInfo.rgPropSheetPages = IntPtr.Zero;
            viewInfo.nStartPage = 0U;

            bool bSucceeded = CAPI.CryptUIDlgViewCertificateW(viewInfo, IntPtr.Zero);

            if (!bSucceeded)
            {
                dwErrorCode = Marshal.GetLastWin32Error();
            }

            // Error code 0 and 1223 both end without an exception. Any other error code is raised.
            switch (dwErrorCode)
            {
                case 0:
                case 1223:
                    break;
                default:
                    throw new CryptographicException(Marshal.GetLastWin32Error());
            }
        }
        /// <summary>
        /// Получение описателя сертификата
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        internal static SafeCertContextHandle GetCertContext(X509Certificate2 certificate)
        {
            // Takes a second reference to the native context, so the returned handle can outlive
            // the X509Certificate2 object. The caller owns it.
            SafeCertContextHandle safeCertContext = CAPI.CertDuplicateCertificateContext(certificate.Handle);
            if ((safeCertContext == null) || (safeCertContext == SafeCertContextHandle.InvalidHandle))
                 Log.Debug(String.Format("Utils.CertDuplicateCertificateContext: CertDuplicateCertificateContext failed. certHandle = {0}", certificate.Handle));
            Log.Debug(String.Format("Utils.CertDuplicateCertificateContext: CertDuplicateCertificateContext succeded. certHandle = {0}", certificate.Handle));

            // certificate.Handle is a raw pointer. KeepAlive stops the certificate being
            // finalized, and its context freed, before the duplicate is taken.
            GC.KeepAlive(certificate);
            return safeCertContext;
        }

        /// <summary>
        /// Идентификатор ключа сертификата (расширение SubjectKeyIdentifier); null, если его нет.
        /// </summary>
        internal static string GetPublicKeyId(X509Certificate2 certificate)
        {
            var extension = certificate.Extensions["2.5.29.14"] as X509SubjectKeyIdentifierExtension;
            return extension?.SubjectKeyIdentifier;
        }

        /// <summary>
        /// Получить закрытый ключ
        /// </summary>
        /// <param name="certificate"></param>
        /// <returns></returns>
        internal static SafeProvHandle GetPrivateKey(X509Certificate2 certificate)
        {
            // The provider handle is filled in by CryptAcquireCertificatePrivateKey. It is
            // returned to the caller, who then owns it.
            SafeProvHandle safeCryptProvHandle = SafeProvHandle.InvalidHandle;
            uint dwKeySpec = 0;
            bool bReleaseContext = false;

            using (SafeCertContextHandle safeCertContext = GetCertContext(certificate))
            {
                Log.Debug(String.Format("Utils.GetPrivateKey: CryptAcquireCertificatePrivateKey. certHandle = {0}, safeCryptProvHandle = {1}", safeCertContext.DangerousGetHandle(), safeCryptProvHandle.DangerousGetHandle()));

                // The key container is found from the certificate's provider-info property. The
                // compare flag requires its public key to match the certificate.
                if (!(
                    CAPISafe.CryptAcquireCertificatePrivateKey(safeCertContext, CAPIBase.CRYPT_ACQUIRE_USE_PROV_INFO_FLAG | CAPIBase.CRYPT_ACQUIRE_COMPARE_KEY_FLAG, IntPtr.Zero, ref safeCryptProvHandle, ref dwKeySpec, ref bReleaseContext)
                    ))
                {
                    Log.Debug(String.Format("Utils.GetPrivateKey: CryptAcquireCertificatePrivateKey failed. certHandle = {0}, safeCryptProvHandle = {1}", safeCertContext.DangerousGetHandle(), safeCryptProvHandle.DangerousGetHandle()));
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                Log.Debug(String.Format("Utils.GetPrivateKey: CryptAcquireCertificatePrivateKey succeded. certHandle = {0}, safeCryptProvHandle = {1}", safeCertContext.DangerousGetHandle(), safeCryptProvHandle.DangerousGetHandle()));
            }

            return safeCryptProvHandle;
        }

        /// <summary>
        /// Возвращает значение параметра для указанного CSP
        /// </summary>
        /// <param name="hProv"></param>
        /// <param name="dwParam"></param>
        /// <param name="dwFlags"></param>
        /// <param name="encodedData"></param>
        /// <returns></returns>
        internal static bool GetProvParam(SafeProvHandle hProv, uint dwParam, uint dwFlags,
            out byte[] encodedData)
        {
            // On any false return encodedData stays null, and no exception is thrown.
            encodedData = null;
            uint cbData = 0;
            SafeLocalAllocHandle pbData = SafeLocalAllocHandle.InvalidHandle;

            Log.Debug("Utils.GetProvParam: : CryptGetProvParam");
            unsafe
            {
                // The first call passes a null buffer, so only the required length is written into
                // cbData.
                if (!(CAPISafe.CryptGetProvParam(hProv, dwParam, IntPtr.Zero, new IntPtr(&cbData), dwFlags)))
                {
                    Log.Debug(String.Format("Utils.GetProvParam: CryptGetProvParam failed. provHandle = {0}, length = {1}", hProv.DangerousGetHandle(), cbData));
                    return false;
                }
                else
                {
                    Log.Debug(String.Format("Utils.GetProvParam: CryptGetProvParam succeded. provHandle = {0}, length = {1}", hProv.DangerousGetHandle(), cbData));
                    Log.Debug(String.Format("Utils.GetProvParam: LocalAlloc. provHandle = {0}, length = {1}", hProv.DangerousGetHandle(), cbData));
                    // A block of exactly the reported length is allocated for the second call.
                    pbData = LocalAlloc(0, new IntPtr(cbData));
                    try {
                        Log.Debug("Utils.GetProvParam: : CryptGetProvParam");
                        // On success cbData holds the length actually written, which is the number
                        // of bytes copied out.
                        if (!(CAPISafe.CryptGetProvParam(hProv, dwParam, pbData.DangerousGetHandle(), new IntPtr(&cbData), dwFlags)))
                        {
                            Log.Debug(String.Format("Utils.GetProvParam: CryptGetProvParam failed. provHandle = {0}, length = {1}", hProv.DangerousGetHandle(), cbData));
                            return false;
                        }
                        Log.Debug(String.Format("Utils.GetProvParam: CryptGetProvParam succeded. provHandle = {0}, length = {1}", hProv.DangerousGetHandle(), cbData));
                        encodedData = (Utils.PtrToByte(pbData.DangerousGetHandle(), cbData));
                    }
                    finally {
                        // The native buffer is freed on every path, including the early return
                        // false.
                        if (pbData != null && !pbData.IsClosed)
                            pbData.Dispose();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Возвращает имя контейнера ключа
        /// </summary>
        /// <param name="hProv"></param>
        /// <returns></returns>
        internal static string GetContainerName(SafeProvHandle hProv)
        {
            byte[] contName;
            // Asks for the value with the CRYPT_FIRST flag. A failure is raised here instead of
            // being returned as false.
            if (!GetProvParam(hProv, CAPIBase.PP_ENUMCONTAINERS, CAPIBase.CRYPT_FIRST, out contName))
                throw new CryptographicException(Marshal.GetLastWin32Error());
            // Bytes are decoded with the ANSI code page. Unlike ByteBufferToString, nothing is cut
            // at a NUL character.
            return Encoding.Default.GetString(contName);
        }

        /// <summary>
        /// Returns an empty list when the provider reports no containers at all. Other failures
        /// during enumeration throw SeldarexException.
        /// </summary>
        internal static List<string> GetContainersList(SafeProvHandle hProv)
        {
            List<string> listContainer = new List<string>(10);
            byte[] contName = null;

            //Получаем первый контейнер
            uint cbData = 0;
            unsafe
            {
                // Length query only. A failure here ends quietly with an empty list.
                if (!CAPISafe.CryptGetProvParam(hProv, CAPIBase.PP_ENUMCONTAINERS, IntPtr.Zero, new IntPtr(&cbData), CAPIBase.CRYPT_FIRST))
                    return listContainer;

                // One buffer, sized from the first query, is reused for every later name. It is
                // freed when the using block exits.
                uint cbBuffer = cbData;
                using (SafeLocalAllocHandle pbData = Utils.LocalAlloc(0, (IntPtr)(cbData))) {
                    if (!CAPISafe.CryptGetProvParam(hProv, CAPIBase.PP_ENUMCONTAINERS, pbData.DangerousGetHandle(), new IntPtr(&cbData), CAPIBase.CRYPT_FIRST))
                        throw new SeldarexException("GetContainersList: Ошибка перечисления контейнеров CRYPT_FIRST в устройстве");

                    contName = Utils.PtrToByte(pbData.DangerousGetHandle(), cbData);
                    listContainer.Add(ByteBufferToString(contName));


                    // Each CRYPT_NEXT call gets the whole buffer again and overwrites it and cbData
                    // with the next name. Only error 259 ends the loop normally.
                    while (true)
                    {
                        cbData = cbBuffer;

                        if (!CAPISafe.CryptGetProvParam(hProv, CAPIBase.PP_ENUMCONTAINERS, pbData.DangerousGetHandle(), new IntPtr(&cbData), CAPIBase.CRYPT_NEXT))
                        {
                            // если получили Marshal.GetLastWin32Error() == 259 (259-No more data) то это нормальная ошибка,
                            // и перечисление просто завершается. В других случаях это ошибка.
                            // 52-Container already exists, 259-No more data, 387-Provider DLL failed to initialize correctly
                            if (Marshal.GetLastWin32Error() == 259)
                            {
                                break;
                            }
                            else
                                throw new SeldarexException("GetContainersList: Ошибка перечисления контейнеров CRYPT_NEXT в устройстве");
                        }
                        contName = Utils.PtrToByte(pbData.DangerousGetHandle(), cbData);
                        listContainer.Add(ByteBufferToString(contName));
                    }
                }
            }

            return listContainer;
        }

        /// <summary>
        /// Decodes with the ANSI code page and cuts at the first NUL. Any bytes after the
        /// terminator are dropped: "ab\0xy" gives "ab".
        /// </summary>
        private static string ByteBufferToString(byte[] buffer)
        {
            String tempString = Encoding.Default.GetString(buffer);
            int firstIndex = tempString.IndexOf((char)0x00);
            // удаляем конец строки
            if (firstIndex >= 0)
            {
                tempString = tempString.Substring(0, firstIndex);
            }
            return tempString;
        }

        /// <summary>
        /// Providers are taken by index until the length-only call fails. That failure is the only
        /// exit from the loop.
        /// </summary>
        public static List<Seldarex.MtCspProvider> ListAllProviders()
        {
            List<Seldarex.MtCspProvider> listProviders = new List<Seldarex.MtCspProvider>();

            int index = 0;
            System.Text.StringBuilder providerName;
            int nameLength;
            uint type;     // Входной параметр { PROV_RSA_FULL, ...}
            type = CAPIBase.PROV_RSA_FULL;
            nameLength = 0;
            // A null buffer makes this call only report the name length in nameLength. The index
            // does not move here.
            while (CAPISafe.CryptEnumProviders(index, IntPtr.Zero, 0, ref type, null, ref nameLength))
            {
                providerName = new System.Text.StringBuilder(nameLength);
                // index++ advances even if this call fails, so one bad entry is skipped instead of
                // being retried forever.
                if (CAPISafe.CryptEnumProviders(index++, IntPtr.Zero, 0, ref type, providerName, ref nameLength))
                {
                    // type and nameLength are passed by reference. The value of type after this
                    // call is stored with the name.
                    listProviders.Add(new Seldarex.MtCspProvider() { ProviderName = providerName.ToString(), ProviderType = type });
                }
            }

            return (listProviders);
        }
    }
}
