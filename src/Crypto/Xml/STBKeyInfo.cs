/*
 * Exposes one X509Data clause of an XML signature's key info: the first issuer-serial, subject key
 * id and subject name, the embedded certificates and the CRL. With no data or an empty list, each
 * getter returns null, an empty collection or a default issuer-serial whose fields are null.
 * Certificate resolves the signer from the embedded certificates, trying the subject key id first
 * and then issuer name plus serial number.
 */
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using IxriVan.Crypto.CryptoAPI;

namespace IxriVan.Crypto.Xml
{
    public class STBKeyInfo
    {
        private KeyInfoX509Data _data;
        private VerifyOptions _options;

        internal STBKeyInfo() { }

        internal STBKeyInfo(KeyInfoX509Data data, VerifyOptions options)
        {
            _data = data;
            _options = options;
        }

        public STBIssuerSerial IssuerSerial
        {
            get
            {
                if (_data?.IssuerSerials != null && _data.IssuerSerials.Count > 0)
                    return new STBIssuerSerial(
                        ((X509IssuerSerial) _data.IssuerSerials[0]).IssuerName,
                        ((X509IssuerSerial) _data.IssuerSerials[0]).SerialNumber);
                // A default struct bypasses the constructor's checks, so both properties read
                // null, and callers test them with string.IsNullOrEmpty.
                return new STBIssuerSerial();
            }
        }

        /// <summary>
        /// Only the first subject key id is used, and its hex string is also the find value that
        /// Certificate searches with.
        /// </summary>
        public string SubjectKeyId => _data?.SubjectKeyIds != null && _data.SubjectKeyIds.Count > 0
            ? Hex.EncodeHexString((byte[]) _data.SubjectKeyIds[0])
            : null;

        public string SubjectName
        {
            get
            {
                if (_data?.SubjectNames != null && _data.SubjectNames.Count > 0)
                    return (string) _data.SubjectNames[0];
                return null;
            }
        }

        public X509Certificate2 Certificate
        {
            get
            {
                // SubjectKeyId, IssuerSerial and Certificates are recomputed on every read, so
                // each lookup builds new certificate objects.
                if (!string.IsNullOrEmpty(SubjectKeyId))
                {
                    X509Certificate2Collection certs = Certificates.Find(
                        X509FindType.FindBySubjectKeyIdentifier, SubjectKeyId, false);
                    if (certs.Count > 0)
                        return certs[0];
                }

                if (!string.IsNullOrEmpty(IssuerSerial.IssuerName))
                {
                    if (!string.IsNullOrEmpty(IssuerSerial.SerialNumber))
                    {
                        // The issuer match narrows the set and the serial match filters it
                        // further. With validOnly false, certificates that fail validation are
                        // also returned.
                        X509Certificate2Collection certs = Certificates.Find(X509FindType.FindByIssuerDistinguishedName,
                            IssuerSerial.IssuerName, false).Find(X509FindType.FindBySerialNumber,
                            IssuerSerial.SerialNumber, false);
                        if (certs.Count > 0)
                            return certs[0];
                    }
                }

                return null;
            }
        }

        public X509Certificate2Collection Certificates
        {
            get
            {
                if (_data?.Certificates == null || _data.Certificates.Count <= 0)
                    return new X509Certificate2Collection();
                var certs = new X509Certificate2Collection();
                // Each certificate is rebuilt as an X509Certificate2 from its raw bytes.
                foreach (X509Certificate cert in _data.Certificates)
                    certs.Add(new X509Certificate2(cert.GetRawCertData()));

                return certs;
            }
        }

        public byte[] CRL => _data?.CRL;
    }
}
