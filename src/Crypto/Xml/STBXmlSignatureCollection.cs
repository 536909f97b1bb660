/*
 * Finds every element named Signature in a document, loads each one into its own SignedXmlWithId,
 * and wraps all of them with the same verify options. Callers can look up signatures by position
 * or Id, or enumerate them with an index-based enumerator. The list is filled only in the
 * constructor, so it stays fixed afterward.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

using IxriVan.Crypto;

namespace IxriVan.Crypto.Xml
{
	public class STBXmlSignatureCollection : ICollection
	{

		private List<STBXmlSignature>	m_signatures = new List<STBXmlSignature>();

		internal STBXmlSignatureCollection()
		{
		}

		internal STBXmlSignatureCollection(XmlDocument document, VerifyOptions options)
		{
			// Matches qualified names in document order, nested signatures included. A prefixed
			// ds:Signature element would not match.
			foreach(XmlElement element in document.GetElementsByTagName("Signature"))
			{
				// Each signature is bound to the whole document, so its references are resolved
				// against that document.
				SignedXmlWithId signed = new SignedXmlWithId(document);
				signed.LoadXml(element);
				m_signatures.Add(new STBXmlSignature(signed, options));
			}
		}

		public STBXmlSignature this[int index]
		{
			get
			{
				if (index < 0 || index >= m_signatures.Count)
					throw new ArgumentOutOfRangeException("index", "ArgumentOutOfRange_Index");

				return m_signatures[index];
			}
		}

		public STBXmlSignature this[string id]
		{
			get
			{
				// Returns null without searching, so a signature with no Id can never be found by
				// id.
				if (String.IsNullOrEmpty(id))
					return null;

				foreach(STBXmlSignature signature in m_signatures)
				{
					// When Ids repeat, the first signature in document order is returned.
					if (signature.Id == id)
						return signature;
				}
				return null;
			}
		}

		public void CopyTo(Array array, int index)
		{
			if (array == null)
				throw new ArgumentNullException("array");
			if (array.Rank != 1)
				throw new ArgumentException("Arg_RankMultiDimNotSupported");
			if (index < 0 || index >= array.Length)
				throw new ArgumentOutOfRangeException("index", "ArgumentOutOfRange_Index");
			// For example, with Count 2, index 1 and an array of length 2, 1 + 2 = 3 exceeds 2 and
			// the call throws.
			if (index + Count > array.Length)
				throw new ArgumentException("Argument_InvalidOffLen");

			for(int i = 0; i < Count; i++)
			{
				array.SetValue(this[i], index);
				index++;
			}
		}

		public int Count
		{
			get { return m_signatures.Count; }
		}

		public bool IsSynchronized
		{
			get { return false; }
		}

		public object SyncRoot
		{
			get { return this; }
		}


		public IEnumerator GetEnumerator()
		{
			return new STBXmlSignatureEnumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new STBXmlSignatureEnumerator(this);
		}
	}

	public class STBXmlSignatureEnumerator : IEnumerator
	{
		private STBXmlSignatureCollection	m_signatures;
		/// <summary>
		/// Starts at -1 before the first MoveNext, so reading Current at that point throws.
		/// </summary>
		private int							m_current;

		private STBXmlSignatureEnumerator()
		{
		}

		internal STBXmlSignatureEnumerator(STBXmlSignatureCollection signatures)
		{
			m_signatures = signatures;
			m_current = -1;
		}

		public STBXmlSignature Current
		{
			get { return m_signatures[m_current]; }
		}
		object IEnumerator.Current
		{
			get { return m_signatures[m_current]; }
		}

		public bool MoveNext()
		{
			// For an empty collection, Count - 1 equals -1, so the first call returns false.
			if (m_current == m_signatures.Count - 1)
				return false;

			m_current++;
			return true;
		}


		public void Reset()
		{
			m_current = -1;
		}
	}
}
