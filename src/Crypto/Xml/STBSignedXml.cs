using System;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

using IxriVan.Crypto.Avest;
using IxriVan.Crypto.CryptoAPI;

namespace IxriVan.Crypto.Xml
{
    /// <summary>
    /// Signs elements of one XmlDocument in place and checks signatures in it. The signature is
    /// added beside the first referenced element.
    /// </summary>
    public sealed class STBSignedXml
    {
        private readonly XmlDocument _document;
        private readonly VerifyOptions _options;

        /// <summary>
        /// Регистрирует URI алгоритмов подписи и хэширования, которые пишет и читает SignedXml.
        /// </summary>
        static STBSignedXml()
        {
            CryptoConfig.AddAlgorithm(typeof(Bign_AvCSP_SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#bign-with-hbelt");
            CryptoConfig.AddAlgorithm(typeof(HBelt_AvCSP), "http://www.w3.org/2001/04/xmldsig-more#hbelt");
        }

        /// <summary>
        /// Default options are certificate checking in offline mode.
        /// </summary>
        public STBSignedXml(string xml)
            : this(xml, VerifyOptions.CheckCertificate | VerifyOptions.OfflineVerify) { }

        public STBSignedXml(XmlDocument xmlDoc)
        {
            if (xmlDoc == null)
                throw new ArgumentNullException("xmlDoc");

            _document = xmlDoc;
            _options = VerifyOptions.CheckCertificate | VerifyOptions.OfflineVerify;
        }

        public STBSignedXml(string xml, VerifyOptions options)
        {
            _document = new XmlDocument { PreserveWhitespace = true };
            // Malformed XML throws here and is not caught.
            _document.LoadXml(xml);
            _options = options;
        }

        /// <summary>
        /// A new collection is built on each access.
        /// </summary>
        public STBXmlSignatureCollection Signatures
            => _document != null ? new STBXmlSignatureCollection(_document, _options) : new STBXmlSignatureCollection();

        public string GetXml()
        {
            return _document.InnerXml;
        }

        public int ComputeSignature(X509Certificate2 certificate, string[] references)
        {
            return ComputeSignature(certificate, references, SignatureOptions.FullSignature);
        }

        public int ComputeSignature(X509Certificate2 certificate, string[] references, SignatureOptions options)
        {
            return _ComputeSignature(certificate, references, options);
        }

        /// <summary>
        /// Return codes: OperationSucceeded; CertificateNotFound for no certificate or no public key
        /// id; WrongArgument for no references; UnsupportedSignatureAlgorithm for no signature or
        /// digest method for the certificate; InternalError for any exception, which is logged. An
        /// empty references array fails at references[0] and returns InternalError.
        /// </summary>
        private int _ComputeSignature(X509Certificate2 certificate, string[] references, SignatureOptions options)
        {
            try
            {
                if (certificate == null)
                    return (int) ErrorCode.CertificateNotFound;

                var signedXml = new SignedXmlWithId(_document);

                if (references == null) // Если не указаны ссылки
                    return (int) ErrorCode.WrongArgument;

                string signatureMethod = CertificateUtils.GetSignatureMethod(certificate);
                string digestMethod = CertificateUtils.GetDigestMethod(certificate);
                if (signatureMethod == null || digestMethod == null)
                    return (int) ErrorCode.UnsupportedSignatureAlgorithm;

                // Пока только одна подпись
                signedXml.Signature.Id = "SID-" + references[0];
                // Ids derive from the first reference. For "doc1" the signature Id is "SID-doc1"
                // and the time object Id is "TSID-doc1".
                signedXml.Signature.SignedInfo.SignatureMethod = signatureMethod;

                // Добавляем ссылки на подписываемые блоки
                foreach (string referenceElement in references)
                {
                    // A "#id" URI is resolved through SignedXmlWithId.GetIdElement. An ambiguous
                    // id throws there and ends up as InternalError.
                    var reference = new Reference("#" + referenceElement);
                    reference.DigestMethod = digestMethod;
                    // Canonical XML without comments is applied before hashing each element.
                    reference.AddTransform(new XmlDsigC14NTransform(false));
                    signedXml.AddReference(reference);
                }

                // Добавляем время в подпись
                if ((options & SignatureOptions.IncludeTimeStamp) != 0)
                {
                    // The signing time goes into a SignatureProperty whose Target is the signature
                    // Id. It is wrapped in an Object, and that Object is itself referenced, so the
                    // time is covered by the signature value.
                    var properties = new SignatureProperties();

                    var property = new SignatureProperty(null, signedXml.Signature.Id,
                        new STBXmlSigningTime(DateTime.UtcNow).GetNodes());
                    properties.AddProperty(property);

                    var dataObject = new DataObject
                    {
                        Data = properties.GetNodes(),
                        Id = "T" + signedXml.Signature.Id
                    };

                    signedXml.AddObject(dataObject);

                    // The time reference is added after the element references, so it is always
                    // the last one.
                    var timeReference = new Reference
                    {
                        Uri = "#T" + signedXml.Signature.Id,
                        DigestMethod = digestMethod
                    };
                    timeReference.AddTransform(new XmlDsigC14NTransform(false));
                    signedXml.AddReference(timeReference);
                }

                //Добавляем информацию об издателе сертификата в подпись
                var keyInfoData = new KeyInfoX509Data();
                // The certificate and issuer serial are embedded only with IncludeCertificate. The
                // subject key id below is always added.
                if ((options & SignatureOptions.IncludeCertificate) != 0)
                {
                    keyInfoData.AddCertificate(new X509Certificate(certificate.RawData));
                    keyInfoData.AddIssuerSerial(certificate.Issuer, certificate.SerialNumber);
                }

                var subjectKeyId = Utils.GetPublicKeyId(certificate);
                if (subjectKeyId == null)
                    return (int) ErrorCode.CertificateNotFound;
                keyInfoData.AddSubjectKeyId(subjectKeyId);

                var keyInfo = new KeyInfo();
                keyInfo.AddClause(keyInfoData);
                signedXml.KeyInfo = keyInfo;

                Log.Info("SignedInfo: SignatureMethod = {0}", signedXml.SignatureMethod);

                // The private key is disposed once the signature is computed.
                using (AsymmetricAlgorithm key = CertificateUtils.GetPrivateKey(certificate))
                {
                    signedXml.SigningKey = key;

                    // Вычисляем подпись и добавляем в XML документ
                    signedXml.ComputeSignature();

                    // The signature is appended as the last child of the referenced element's
                    // parent, outside the element, so the element's digest stays valid. An id that
                    // finds no element throws here and returns InternalError.
                    signedXml.GetIdElement(_document, references[0]).ParentNode.
                        AppendChild(signedXml.GetXml());
                }

                return (int) ErrorCode.OperationSucceeded;
            }
            catch (Exception ex)
            {
                Log.Error("Сообщение об ошибке: {0}", ex);
                return (int) ErrorCode.InternalError;
            }
        }

        public int CheckSignature(string signature, VerifyOptions options)
        {
            var signedXml = new SignedXmlWithId(_document);

            // Загружаем подпись
            var sigDocument = new XmlDocument();
            // Malformed signature XML throws here and is not caught.
            sigDocument.LoadXml(signature);
            signedXml.LoadXml(sigDocument.DocumentElement);

            // Возвращаем статус
            return new STBXmlSignature(signedXml, options).Status;
        }
    }
}
