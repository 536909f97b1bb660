/*
 * Read-only view of one signature reference: its URI, digest method and hex digest value. A view
 * built without a reference returns null for all three.
 */
using System.Security.Cryptography.Xml;
using IxriVan.Crypto.CryptoAPI;

namespace IxriVan.Crypto.Xml
{
    public class STBXmlReference
    {
        private Reference _reference;

        internal STBXmlReference() { }

        internal STBXmlReference(Reference reference)
        {
            _reference = reference;
        }

        public string Uri => _reference?.Uri;

        public string DigestAlgorithm => _reference?.DigestMethod;

        public string DigestValue => _reference != null ? Hex.EncodeHexString(_reference.DigestValue) : null;
    }
}
