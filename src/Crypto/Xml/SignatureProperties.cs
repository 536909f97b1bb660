/*
 * Holds SignatureProperty items for XML serialization in the xmldsig namespace. It can also render
 * them as a standalone SignatureProperties element.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace IxriVan.Crypto.Xml
{
	public class SignatureProperties
	{
		private List<SignatureProperty> _properties;

		public SignatureProperties()
		{
			_properties = new List<SignatureProperty>();
		}

		public void AddProperty(SignatureProperty property)
		{
			_properties.Add(property);
		}

		[XmlArray(Namespace = "http://www.w3.org/2000/09/xmldsig#")]
		[XmlArrayItem(Type = typeof (SignatureProperty), Namespace = "http://www.w3.org/2000/09/xmldsig#")]
		public IList Properties
		{
			get { return _properties; }
			// The assigned IList is copied into a new list. It must hold SignatureProperty items,
			// or the cast throws InvalidCastException.
			set { _properties = new List<SignatureProperty>((IEnumerable<SignatureProperty>)value); }
		}

		public XmlNodeList GetNodes()
		{
			XmlDocument xmlDocument = new XmlDocument();
			XmlNode attachNode = xmlDocument.AppendChild(xmlDocument.CreateElement(
				 "SignatureProperties", "http://www.w3.org/2000/09/xmldsig#"));
			foreach (SignatureProperty property in _properties)
			{
				foreach (XmlNode node in property.GetNodes())
				{
					attachNode.AppendChild(xmlDocument.ImportNode(node, true));
				}
			}
			// ChildNodes holds the single SignatureProperties element, with every property's nodes
			// deep-imported beneath it.
			return xmlDocument.ChildNodes;
		}
	}
}
