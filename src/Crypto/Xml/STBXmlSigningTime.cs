/*
 * Holds a signing time for XML serialization and can produce it as a standalone SigningTime
 * element in a fixed namespace.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace IxriVan.Crypto.Xml
{
	public class STBXmlSigningTime
	{

		private DateTime	_signingTime;

		public STBXmlSigningTime()
		{
		}

		public STBXmlSigningTime(DateTime signingTime)
		{
			_signingTime = signingTime;
		}

		[XmlElement(Namespace="http://signer.example/STBCrypt")]
		public DateTime SigningTime
		{
			get { return _signingTime; }
			set { _signingTime = value; }
		}

		public XmlNodeList GetNodes()
		{
			XmlDocument document = new XmlDocument();
			XmlElement element = document.CreateElement("SigningTime", "http://signer.example/STBCrypt");
			// Utc mode converts local or unspecified times to UTC and writes a trailing Z. A
			// default instance writes DateTime.MinValue.
			element.InnerText = XmlConvert.ToString(_signingTime, XmlDateTimeSerializationMode.Utc);
			document.AppendChild(element);
			// The node belongs to a new private document, so it must be imported before it is
			// inserted elsewhere.
			return document.ChildNodes;
		}
	}
}
