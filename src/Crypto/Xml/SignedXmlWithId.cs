/*
 * Overrides SignedXml's lookup of "#id" reference targets, matching a DTD-declared id or an Id, id
 * or ID attribute. It throws CryptographicException when different elements match the same id, and
 * returns null when there is no document.
 */
using System;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

namespace IxriVan.Crypto.Xml
{
	public class SignedXmlWithId : System.Security.Cryptography.Xml.SignedXml
	{
		public SignedXmlWithId(XmlDocument xml) : base(xml) { }

		public SignedXmlWithId(XmlElement elem) : base(elem) { }

		public override XmlElement GetIdElement(XmlDocument document, String idValue)
		{
			if (document == null)
			{
				return null;
			}

			XmlElement element = document.GetElementById(idValue);
			// A double quote would end the XPath string literal, so such ids use only the
			// GetElementById result, without the ambiguity check.
			if (idValue != null && idValue.Contains("\""))
			{
				return element;
			}

			XmlNodeList nodes = document.SelectNodes("//*[@Id=\"" + idValue + "\" or @id=\"" + idValue +
				"\" or @ID=\"" + idValue + "\"]");

			if (element != null)
			{
				foreach (XmlNode node in nodes)
				{
					if (node != element)
					{
						throw new CryptographicException("Malformed reference element.");
					}
				}

				return element;
			}

			if (nodes.Count > 1)
			{
				throw new CryptographicException("Malformed reference element.");
			}

			return nodes.Count == 1 ? nodes[0] as XmlElement : null;
		}
	}
}
