/*
 * Holds a cryptographic service provider's name and numeric type together.
 */
using System;

namespace IxriVan.Crypto.Seldarex
{
	public struct MtCspProvider
	{
		public string ProviderName { get; set; }
		public UInt32 ProviderType { get; set; }
	}
}
