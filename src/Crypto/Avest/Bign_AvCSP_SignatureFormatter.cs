/*
 * Adapts Bign_AvCSP to the AsymmetricSignatureFormatter contract. After argument checks,
 * CreateSignature hands the hash to the key, which signs it with its container's signature key.
 */
using System;
using System.Security.Cryptography;

namespace IxriVan.Crypto.Avest
{
    public sealed class Bign_AvCSP_SignatureFormatter: AsymmetricSignatureFormatter
    {
         private Bign_AvCSP _key;

        //
        // Public constructors
        //

        public Bign_AvCSP_SignatureFormatter() {}

        public Bign_AvCSP_SignatureFormatter(Bign_AvCSP key)
        {
            if(key == null) throw new ArgumentNullException("key");
            _key = key;
        }

        //
        // Public methods
        //

        public override byte[] CreateSignature(byte[] rgbHash)
        {
            if(_key == null) throw new CryptographicUnexpectedOperationException("Ключ отсутствует.");
            if(rgbHash == null) throw new ArgumentNullException("rgbHash");
            return _key.CreateSignature(rgbHash);
        }

        /// <summary>
        /// The hash algorithm is fixed by the provider's CALG_BELT_HASH, so the requested name is
        /// ignored.
        /// </summary>
        public override void SetHashAlgorithm(String strName) {}

        public override void SetKey(AsymmetricAlgorithm key)
        {
            if(key == null) throw new ArgumentNullException("key");
            // Any key other than a Bign_AvCSP fails this cast.
            _key = (Bign_AvCSP)key;
        }
    }
}
