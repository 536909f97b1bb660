using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using IxriVan.Crypto.Seldarex;
using IxriVan.Crypto.CryptoAPI;

namespace IxriVan.Crypto.Avest
{
    /// <summary>
    /// Класс для работы с МТ и Токенами.
    /// </summary>
    internal sealed class AvCSP
    {
        /// <summary>
        /// One provider handle is shared by every caller in the process. It is acquired lazily by
        /// StaticProv.
        /// </summary>
        private static SafeProvHandle safeProvHandle = SafeProvHandle.InvalidHandle;
        private static MtCspProvider _seldarexProvider;

        #region определения констант из avp11.h
        /// <summary>
        /// <code>#define CALG_BELT_HASH ((ALG_CLASS_HASH) | (ALG_TYPE_ANY) | 51)
        /// </code>
        /// </summary>
        internal const uint CALG_BELT_HASH = (CAPIBase.ALG_CLASS_HASH | CAPIBase.ALG_TYPE_ANY | 51);
        /// <summary>
        /// <code>#define CALG_BEL_BELT_HASH ((ALG_CLASS_HASH) | (ALG_TYPE_ANY) | 57)
        /// </code>
        /// </summary>
        internal const uint CALG_BEL_BELT_HASH = (CAPIBase.ALG_CLASS_HASH | CAPIBase.ALG_TYPE_ANY | 57);
        /// <summary>
        /// <code>#define CALG_BHF ((ALG_CLASS_HASH) | (ALG_TYPE_ANY) | 40)
        /// </code>
        /// </summary>
        internal const uint CALG_BHF = (CAPIBase.ALG_CLASS_HASH | CAPIBase.ALG_TYPE_ANY | 40);
        /// <summary>
        /// <code>#define CALG_BEL_BHF ((ALG_CLASS_HASH) | (ALG_TYPE_ANY) | 60)
        /// </code>
        /// </summary>
        internal const uint CALG_BEL_BHF = (CAPIBase.ALG_CLASS_HASH | CAPIBase.ALG_TYPE_ANY | 60);
        //Расширенные параметры алгоритмов
        /// <summary>
        /// <code>#define HP_INIT_VECTOR 1001
        /// </code>
        /// </summary>
        internal const uint HP_INIT_VECTOR = 1001;
        #endregion


        #region параметры поставщика
        public static MtCspProvider seldarexProvider
        {
            get
            {
                return _seldarexProvider;
            }
            set
            {
                // Changing the provider closes the cached handle and resets it. The next
                // StaticProv access then acquires a context for the new provider type.
                _seldarexProvider = value;
                //если хендл КриптоПРО уже подготовлен для данной сессии, то закрываем его
                if (!safeProvHandle.IsClosed)
                {
                    safeProvHandle.Close();
                }
                // делаем Invalid
                safeProvHandle = SafeProvHandle.InvalidHandle;
            }
        }
        #endregion

        #region Приватные свойства класса

        #region handle статического контекста CSP
        internal static SafeProvHandle StaticProv
        {
            get
            {
                // A handle is only acquired when none is cached. seldarexProvider must be set first,
                // because its ProviderType is read here.
                if (safeProvHandle.IsInvalid)
                {
                    SafeProvHandle hProv = SafeProvHandle.InvalidHandle;
                    Log.Debug("StaticProv: CryptAcquireContext");
                    // Null container and provider name with CRYPT_VERIFYCONTEXT give a context
                    // without private-key access. It can be used for hashing and verification
                    // only.
                    if (
                        !CAPISafe.CryptAcquireContext(ref hProv,
                            null, null,
                            seldarexProvider.ProviderType, 
                            CAPIBase.CRYPT_VERIFYCONTEXT))
                    {
                        Log.Debug("StaticProv: CryptAcquireContext failed.");
                        throw new CryptographicException(Marshal.GetLastWin32Error());
                    }
                    // The new handle is cached only after a successful acquire, so a failure
                    // leaves the invalid handle in place and the next access retries.
                    safeProvHandle = hProv;
                    Log.Debug(String.Format("StaticProv: CryptAcquireContext succeeded. provHandle = {0}", safeProvHandle.DangerousGetHandle()));
                }

                return safeProvHandle;
            }
        }
        #endregion

        #endregion
    }
}
