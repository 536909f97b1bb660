using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography.Xml;

namespace IxriVan.Crypto.Xml
{
	/// <summary>
	///   Represents the XML &lt;SignatureProperty&gt; element within the XML DigitalSignature standard.
	/// </summary>
	public class SignatureProperty
	{
		private string _id;
		private string _target;
		private XmlNodeList _data;

		/// <summary>
		///   Initializes a new instance of the SignatureProperty class.
		/// </summary>
		public SignatureProperty() { }

		/// <summary>
		///   Initializes a new instance of the SignatureProperty class with the specified Id and Target.
		/// </summary>
		public SignatureProperty(string id, string target, XmlNodeList data)
		{
			_id = id;
			_target = target;
			_data = data;
		}

		/// <summary>
		///   Gets or sets the identifier for this SignatureProperty.
		/// </summary>
		[XmlAttribute]
		public string Id
		{
			get { return _id; }
			set { _id = value; }
		}

		/// <summary>
		///   Gets or sets the "Target" attribute for this SignatureProperty.
		/// </summary>
		[XmlAttribute]
		public string Target
		{
			get { return _target; }
			set { _target = value; }
		}

		/// <summary>
		///   Gets or sets the XmlNodeList with all XML nodes within this SignatureProperty element.
		/// </summary>
		[XmlAnyElement]
		public XmlNodeList Data
		{
			get { return _data; }
			set { _data = value; }
		}

		// Retrieves the XML representation of this SignatureProperty
		public XmlNodeList GetNodes()
		{
			var document = new XmlDocument();

			// The element is created in the XML-DSig namespace, so it sits in the same namespace
			// as the SignatureProperties element that holds it.
			XmlNode nodeProperty =
				document.AppendChild(document.CreateElement("SignatureProperty",
					System.Security.Cryptography.Xml.SignedXml.XmlDsigNamespaceUrl));

			// Id is optional, so a null or empty Id writes no attribute at all.
			if (!string.IsNullOrEmpty(_id))
			{
				XmlAttribute attributeId = document.CreateAttribute("Id");
				attributeId.Value = _id;
				nodeProperty.Attributes.Append(attributeId);
			}

			// Target is always written, unlike Id.
			XmlAttribute attributeTarget = document.CreateAttribute("Target");
			attributeTarget.Value = _target;
			nodeProperty.Attributes.Append(attributeTarget);

			// Data must be set before this call, because a null list makes the loop throw. Each
			// node is deep-imported because a node from another document cannot be appended
			// directly.
			foreach (XmlNode node in _data)
			{
				nodeProperty.AppendChild(document.ImportNode(node, true));
			}

			// The list holds the single SignatureProperty element.
			return document.ChildNodes;
		}
	}
}
