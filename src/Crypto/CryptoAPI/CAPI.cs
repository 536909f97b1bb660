/*
 * Abstract classes with protected constructors chain into the sealed CAPI class, which can be
 * created and adds one certificate-store disposition constant.
 */
using System.Security;
using CspParameters = System.Security.Cryptography.CspParameters;


namespace IxriVan.Crypto.CryptoAPI
{
    internal abstract class CAPIMethods : CAPIUnsafe
    {
        protected CAPIMethods() { }
    }

    internal abstract class CAPINative : CAPIBase
	{
        protected CAPINative() { }
	}

    /// <summary>
    /// Конкретный класс, через который Utils вызывает объявления CAPIMethods.
    /// </summary>
    internal sealed class CAPI : CAPIMethods
    {
        /// <summary>
        /// The CryptoAPI disposition that replaces a matching certificate already in the store with
        /// the one being added.
        /// </summary>
        internal const uint CERT_STORE_ADD_REPLACE_EXISTING = 3;
    }
}
