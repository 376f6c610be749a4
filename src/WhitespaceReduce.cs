using System;
using System.Text;

namespace DiffCore
{
	public static class WhitespaceReduce
	{
		/// <summary>
		/// Returns the text trimmed, with each run of whitespace reduced to a single space
		/// </summary>
		public static ReadOnlySpan<char> Perform(ReadOnlySpan<char> text)
		{
			text = text.Trim();
			var result = new StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				if (!char.IsWhiteSpace(text[i]))
					result.Append(text[i]);
				else if (!char.IsWhiteSpace(text[i - 1]))
					result.Append(' ');
			}
			return result.ToString().AsSpan();
		}

		/// <summary>
		/// True if text starts with prefix when whitespace in either is skipped
		/// </summary>
		public static bool StartsWithDisregardingWhitespace(ReadOnlySpan<char> text, ReadOnlySpan<char> prefix)
		{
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
