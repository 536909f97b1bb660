/*
 * Exposes one loaded XML signature: its Id, references, X.509 key info, signed signing time, hex
 * signature value and algorithm. Status is computed on every read, never cached. It finds the
 * certificate through KeyInfo, checks the signature with that certificate's public key, and can
 * check the certificate at SigningTime. Every property rebuilds its result from the wrapped
 * SignedXmlWithId on each access. When no signature is wrapped, properties return null, empty
 * objects or DateTime.MinValue.
 */
using System;
using System.Collections;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using IxriVan.Crypto;
using IxriVan.Crypto.CryptoAPI;

namespace IxriVan.Crypto.Xml
{
	public class STBXmlSignature
	{
		private SignedXmlWithId	_signed;
		private VerifyOptions	_options;

		internal STBXmlSignature(SignedXmlWithId signed, VerifyOptions options)
		{
			_signed = signed;
			_options = options;
		}

		public string Id
		{
			get
			{
				if (_signed != null)
					return _signed.Signature.Id;
				else
					return null;
			}
		}

		public STBXmlReferenceCollection References
		{
			get
			{
				// A new snapshot collection is built on each access.
				if (_signed != null)
					return new STBXmlReferenceCollection(_signed.Signature.SignedInfo);
				else
					return new STBXmlReferenceCollection();
			}
		}

		public STBKeyInfo KeyInfo
		{
			get
			{
				if (_signed != null && _signed.Signature.KeyInfo.Count > 0)
				{
					foreach(KeyInfoClause clause in _signed.Signature.KeyInfo)
					{
						// Compares the exact type, so a subclass of KeyInfoX509Data is skipped.
						// The first matching clause wins.
						if (clause.GetType() == typeof(KeyInfoX509Data))
							return new STBKeyInfo((KeyInfoX509Data) clause, _options);
					}
				}
				
				// An empty key info means "no certificate", which VerifySignature reports as
				// CertificateNotFound.
				return new STBKeyInfo();
			}
		}

		public DateTime	SigningTime
		{
			get
			{
				DateTime result;
				if (_signed != null)
				{
					IEnumerator e = this._signed.Signature.ObjectList.GetEnumerator();
					try
					{
						// Only the first Object element is examined. A signing time placed in any
						// later Object is ignored.
						if (e.MoveNext())
						{
							DataObject dataObject = (DataObject)e.Current;
							// A time in an Object that no signed reference covers counts as none.
							if (!_signed.SignedInfo.References.Cast<Reference>().Any(r => r.Uri == "#" + dataObject.Id))
								return System.DateTime.MinValue;
							// Matches by qualified name anywhere inside the Object, so a prefixed
							// element such as st:SigningTime is not found. Only the first match is
							// read.
							XmlNodeList nodeLists = dataObject.GetXml().GetElementsByTagName("SigningTime");
							if (nodeLists.Count > 0)
							{
								// Text ending in Z is already converted to local time by Parse.
								// Text with no zone is treated as UTC by ToLocalTime, so both
								// cases end as local time. Malformed text throws here.
								result = DateTime.Parse(nodeLists[0].InnerText, System.Globalization.DateTimeFormatInfo.InvariantInfo);
								result = result.ToLocalTime();
								return result;
							}
							return System.DateTime.MinValue;
						}
						return System.DateTime.MinValue;
					}
					finally
					{
						// Releases the enumerator the way a foreach loop would.
						IDisposable disposable = e as IDisposable;
						if (disposable != null)
							disposable.Dispose();
					}
				}
				return System.DateTime.MinValue;
			}
		}
		public string SignatureValue
		{
			get
			{
				if (_signed != null)
					return Hex.EncodeHexString(_signed.Signature.SignatureValue);
				else
					return null;
			}
		}

		public string SignatureAlgorithm
		{
			get
			{
				if (_signed != null)
					return _signed.Signature.SignedInfo.SignatureMethod;
				else
					return null;
			}
		}

		public int Status
		{
			get
			{
				return VerifySignature();
			}
		}

		public string GetXml()
		{
			return _signed.GetXml().OuterXml;
		}

		/// <summary>
		/// OperationSucceeded means verified, CertificateNotFound no certificate, InvalidSignature a
		/// signature mismatch, UnsupportedSignatureAlgorithm no key or a failure while checking, and
		/// InternalError any other failure. With CheckCertificate set, a valid signature returns the
		/// certificate check result instead of OperationSucceeded.
		/// </summary>
		private int VerifySignature()
		{
			try
			{
				if (KeyInfo.Certificate == null)
					return (int) ErrorCode.CertificateNotFound;

				try
				{
					// The key is disposed as soon as the check is done.
					using (AsymmetricAlgorithm key = CertificateUtils.GetPublicKey(KeyInfo.Certificate))
					{
						if (key == null)
							return (int) ErrorCode.UnsupportedSignatureAlgorithm;
						
						if (!this._signed.CheckSignature(key))
							return (int) ErrorCode.InvalidSignature;
					}
				}
				catch (Exception ex)
				{
                    // Any failure while getting the key or checking the signature is reported as
                    // an unsupported algorithm, not as an invalid signature.
                    Log.Error("Сообщение об ошибке: {0}", ex);
                    return (int) ErrorCode.UnsupportedSignatureAlgorithm;
				}
				// The certificate is judged at the signed signing time read from the document, or at
				// the current time when there is none.
				if ((_options & VerifyOptions.CheckCertificate) != 0)
					return CertificateUtils.VerifyCertificate(KeyInfo.Certificate, this.SigningTime, _options);
				else
					return (int) ErrorCode.OperationSucceeded;
			}
			catch(Exception ex)
			{
                Log.Error("Сообщение об ошибке: {0}", ex);
                // Also catches failures from reading KeyInfo, parsing SigningTime and checking the
                // certificate.
                return (int) ErrorCode.InternalError;
			}
		}
	}
}
