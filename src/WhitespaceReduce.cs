using System;

namespace DiffCore
{
	public static class WhitespaceReduce
	{
		/// <summary>
		/// True if text starts with prefix when whitespace in either is skipped
		/// </summary>
		public static bool StartsWithDisregardingWhitespace(ReadOnlySpan<char> text, ReadOnlySpan<char> prefix)
		{
			// Whitespace in text after the last matched prefix character is not checked. An empty
			// or all-whitespace prefix gives true.
			int t = 0;
			for (int p = 0; p < prefix.Length; p++)
			{
				if (char.IsWhiteSpace(prefix[p]))
					continue;
				while (t < text.Length && char.IsWhiteSpace(text[t]))
					t++;
				if (t >= text.Length || text[t] != prefix[p])
					return false;
				t++;
			}
			return true;
		}
	}
}
