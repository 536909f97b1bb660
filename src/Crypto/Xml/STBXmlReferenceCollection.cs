/*
 * Wraps the references of one SignedInfo as a read-only, indexable collection with its own
 * index-based enumerator. The constructor copies every Reference into a fixed array at creation.
 * The indexer and CopyTo read that array, and the enumerator steps through it using Count and the
 * indexer.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Collections;

namespace IxriVan.Crypto.Xml
{
	public class STBXmlReferenceCollection : ICollection
	{

		private STBXmlReference[]	m_references;

		internal STBXmlReferenceCollection()
		{
		}

		internal STBXmlReferenceCollection(SignedInfo info)
		{
			// Sized once from the current reference count, so references added to info later are
			// not included.
			m_references = new STBXmlReference[info.References.Count];
			for(int i = 0; i < info.References.Count; i++)
				m_references[i] = new STBXmlReference((Reference) info.References[i]);
		}

		public STBXmlReference this[int index]
		{
			get
			{
				if (index < 0 || index >= m_references.Length)
					throw new ArgumentOutOfRangeException("index", "ArgumentOutOfRange_Index");

				return m_references[index];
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
			// Checks that the whole collection fits after index: with Count 3, index 2 and an
			// array of length 4, 2 + 3 = 5 exceeds 4 and the call throws.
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
			get { return m_references.Length; }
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
			return new STBXmlReferenceEnumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new STBXmlReferenceEnumerator(this);
		}
	}

	public class STBXmlReferenceEnumerator : IEnumerator
	{
		private STBXmlReferenceCollection m_references;
		/// <summary>
		/// Starts at -1 so that the first MoveNext lands on index 0. Reading Current before that
		/// hits the indexer's range check and throws.
		/// </summary>
		private int m_current;

		private STBXmlReferenceEnumerator()
		{
		}

		internal STBXmlReferenceEnumerator(STBXmlReferenceCollection references)
		{
			m_references = references;
			m_current = -1;
		}

		public STBXmlReference Current
		{
			get { return m_references[m_current]; }
		}
		object IEnumerator.Current
		{
			get { return m_references[m_current]; }
		}

		public bool MoveNext()
		{
			// Stops once the last index has been reached. For an empty collection, Count - 1 is
			// -1, which equals the start value, so the first call returns false.
			if (m_current == m_references.Count - 1)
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
