/*
 * Adapts Bign_AvCSP to the AsymmetricSignatureDeformatter contract. The key is set by a
 * constructor or by SetKey, and the arguments are checked. The call is then delegated to
 * Bign_AvCSP.VerifySignature, which expects a belt-hash value rather than raw data.
 */
using System;
using System.Security.Cryptography;

namespace IxriVan.Crypto.Avest
{
    public sealed class Bign_AvCSP_SignatureDeformatter: AsymmetricSignatureDeformatter
    {
        private Bign_AvCSP _key;

        //
        // Public constructors
        //

        public Bign_AvCSP_SignatureDeformatter() {}

        public Bign_AvCSP_SignatureDeformatter(Bign_AvCSP key)
        {
            if(key == null) throw new ArgumentNullException("key");
            _key = key;
        }

        //
        // Public methods
        //

        public override void SetHashAlgorithm(String strName) {}

        public override void SetKey(AsymmetricAlgorithm key)
        {
            if(key == null) throw new ArgumentNullException("key");
            // The cast throws InvalidCastException for any key that is not a Bign_AvCSP.
            _key = (Bign_AvCSP)key;
        }

        public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
        {
            // A deformatter made with the parameterless constructor needs SetKey first.
            if(_key == null) throw new CryptographicUnexpectedOperationException("Ключ отсутствует.");
            if(rgbHash == null) throw new ArgumentNullException("rgbHash");
            if(rgbSignature == null) throw new ArgumentNullException("rgbSignature");
            return _key.VerifySignature(rgbHash, rgbSignature);
        }
    }
}
