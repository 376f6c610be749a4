// Replacement for Lidgren.Core's HashUtil, written from DiffCore's calls; not the original library.
using System;

namespace Lidgren.Core
{
	public static class HashUtil
	{
		/// <summary>
		/// 64 bit hash of the lower cased text
		/// </summary>
		public static ulong HashLower64(ReadOnlySpan<char> text)
		{
			ulong h = 0xCBF29CE484222325uL;
			for (int i = 0; i < text.Length; i++)
			{
				h ^= char.ToLowerInvariant(text[i]);
				h *= 0x100000001B3uL;
			}
			h ^= h >> 33;
			h *= 0xFF51AFD7ED558CCDuL;
			h ^= h >> 33;
			return h;
		}
	}
}
