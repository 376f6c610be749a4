using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Lidgren.Core;

namespace DiffCore
{
	/// <summary>
	/// Caches pair scores keyed by both line hashes, so one entry serves either argument order.
	/// Scores are not limited to 0..1: identical lines score 1000 + length, lines equal after
	/// trimming score 900 + length, and a commented-out copy scores 800 + length.
	/// </summary>
	public sealed class LineSimilarityCache
	{
		readonly Dictionary<ulong, float> m_cache = new Dictionary<ulong, float>();

		private long m_requests;
		private long m_misses;

		public void GetStatistics(out long hits, out long misses)
		{
			// Requests are counted in TryGetSimilarityFast and misses in GetSimilaritySlow, so
			// hits are only meaningful when each slow call follows a failed fast lookup.
			hits = m_requests - m_misses;
			misses = m_misses;
		}

		public void ResetStatistics()
		{
			m_requests = 0;
			m_misses = 0;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetSimilarityFast(uint leftHash, uint rightHash, out float similarity)
		{
			// The smaller hash goes in the low 32 bits, so hashes 9 and 5 give (9 << 32) | 5 in
			// either order. This must stay identical to the key built in GetSimilaritySlow.
			ulong hash = leftHash < rightHash ? (ulong)leftHash | ((ulong)rightHash << 32) : (ulong)rightHash | ((ulong)leftHash << 32);
			m_requests++;
			return m_cache.TryGetValue(hash, out similarity);
		}

		public static bool IsSuperLargeStrings(int leftLength, int rightLength)
		{
			// Multiplying in long avoids int overflow. The limit is 2,250,000 character pairs, so
			// lengths 1000 and 2250 already reach it.
			return (long)leftLength * rightLength >= 1500*1500;
		}

		public float GetSimilaritySlow(string leftStr, string rightStr, uint leftHash, uint rightHash)
		{
			m_misses++;
			// Blank and identical inputs return before any cache write, so they are recomputed on
			// every call.
			if (string.IsNullOrWhiteSpace(leftStr))
				return CompareToEmptyLine(rightStr);
			if (string.IsNullOrWhiteSpace(rightStr))
				return CompareToEmptyLine(leftStr);

			if (leftStr == rightStr)
				return 1000 + (float)leftStr.Length;

			ReadOnlySpan<char> leftSpan = leftStr.AsSpan();
			ReadOnlySpan<char> rightSpan = rightStr.AsSpan();

			// ignore leading and trailing whitespace
			leftSpan = leftSpan.Trim();
			rightSpan = rightSpan.Trim();

			ulong hash = leftHash < rightHash ? (ulong)leftHash | ((ulong)rightHash << 32) : (ulong)rightHash | ((ulong)leftHash << 32);

			float retval;

			if (leftSpan.SequenceEqual(rightSpan))
			{
				retval = 900 + (float)leftSpan.Length;
				m_cache[hash] = retval;
				return retval;
			}

			if (leftSpan.StartsWith("//".AsSpan(), StringComparison.Ordinal))
			{
				// Strips the marker and the whitespace after it. The stripped span is also what
				// the alignment below scores.
				leftSpan = leftSpan.Slice(2).TrimStart();
				if (leftSpan.SequenceEqual(rightSpan))
				{
					retval = 800 + (float)leftSpan.Length;
					m_cache[hash] = retval;
					return retval;
				}
			}
			if (rightSpan.StartsWith("//".AsSpan(), StringComparison.Ordinal))
			{
				rightSpan = rightSpan.Slice(2).TrimStart();
				if (leftSpan.SequenceEqual(rightSpan))
				{
					retval = 800 + (float)leftSpan.Length;
					m_cache[hash] = retval;
					return retval;
				}
			}

			if (IsSuperLargeStrings(leftSpan.Length, rightSpan.Length))
			{
				// This result is not cached, so these pairs bypass the cache every time.
				return 0; // limit "beginner mistakes" in quadratic complexity algorithm
			}

			var fastAligned = FastStringDiffer.Perform(leftSpan, rightSpan);

			// Each extra aligned segment lowers the base by one, so fragmented alignments score
			// lower.
			float xMaxCountTotalWithoutChanges = 1 - (float)fastAligned.Count;

			float cleanLengthChanges = 0;
			float nonCleanLengthChanges = 0;
			// For example, 12 segments give 2 and 40 give 8, which is clamped to 3.
			int swapRange = (int)(fastAligned.Count / 5.0f); // first X and last X are multiplied by something
			swapRange = MathUtils.Clamp(swapRange, 1, 3);

			// if the whole front and back match, it's basically a clean swap
			bool isDealingWithClearParametreSwap = fastAligned.Count > 2
					&& fastAligned[0].DiffType == SequenceEditType.Match
					&& fastAligned[fastAligned.Count - 1].DiffType == SequenceEditType.Match;

			for (int i = 0; i < fastAligned.Count; i++)
			{
				var aligned = fastAligned[i];

				bool isLastEntry = (i == fastAligned.Count - 1);
				bool isFirstOrLastIndex = (i < swapRange) || (i >= fastAligned.Count - swapRange);

				float multiplier = isFirstOrLastIndex ? 1.25f : 1f;
				multiplier *= isDealingWithClearParametreSwap && ((i == 0) || isLastEntry) ? 1.65f : 1f;

				// count the leading/trailing whitespace once the entire line is covered (so i is either 0 or count-1)
				// this is so we don't penalize the same piece of missing whitespace multiple times
				float whitespaceMultiplier = 0.55f;
				if ((i == 0)
						&& ((fastAligned.Count == 1) || (fastAligned[i + 1].DiffType == SequenceEditType.Match)))
				{
					whitespaceMultiplier = 0.25f;
				}
				else if (isLastEntry)
				{
					if (fastAligned.Count == 1 || fastAligned[fastAligned.Count - 2].DiffType == SequenceEditType.Match)
					{
						whitespaceMultiplier = 0.25f;
					}
				}

				switch (aligned.DiffType)
				{
				case SequenceEditType.Match:
					{
						cleanLengthChanges += aligned.LeftLength * multiplier;
						break;
					}

				case SequenceEditType.OnlyInLeft:
					{
						nonCleanLengthChanges += aligned.LeftLength * whitespaceMultiplier;
						break;
					}

				case SequenceEditType.OnlyInRight:
					{
						nonCleanLengthChanges += aligned.RightLength * whitespaceMultiplier;
						break;
					}

				case SequenceEditType.Changed:
				case SequenceEditType.Edited:
					{
						float cleanScale = 1.0f;
						if (aligned.LeftLength == aligned.RightLength)
							cleanScale *= 0.9f;

						// changing only digits is less severe
						bool isAllNumbers = true;
						// LeftIndex and RightIndex refer to the trimmed and stripped spans passed
						// to FastStringDiffer.Perform, so those spans must not change after that
						// call.
						for (int i2 = 0; i2 < aligned.LeftLength; i2++)
							isAllNumbers &= char.IsDigit(leftSpan[aligned.LeftIndex + i2]);
						for (int i2 = 0; i2 < aligned.RightLength; i2++)
							isAllNumbers &= char.IsDigit(rightSpan[aligned.RightIndex + i2]);

						if (isAllNumbers)
							cleanScale *= 0.5f;

						nonCleanLengthChanges += aligned.LeftLength * multiplier * cleanScale;
						nonCleanLengthChanges += aligned.RightLength * multiplier * cleanScale;

						break;
					}

				default:
					CoreException.Throw("unexpected difftype in similar diff!");
					break;
				}
			}

			if (WhitespaceReduce.StartsWithDisregardingWhitespace(leftSpan, "return".AsSpan())
					&& WhitespaceReduce.StartsWithDisregardingWhitespace(rightSpan, "return".AsSpan()))
			{
				// heavily weight "return" matches
				cleanLengthChanges += 2.0f;
				nonCleanLengthChanges *= 0.25f;
			}

			if (leftSpan.Length == rightSpan.Length)
				nonCleanLengthChanges *= 0.75f;

			xMaxCountTotalWithoutChanges -= nonCleanLengthChanges * 0.85f;

			xMaxCountTotalWithoutChanges += cleanLengthChanges;

			// The floor of 1 keeps the division below from dividing by zero.
			float xSumAverageMaximumScore = MathUtils.Max(MathUtils.Min(leftSpan.Length, rightSpan.Length), 1); // a "//" only line leaves an empty span

			// With a shorter length of 10 and a total of 2: (2 * 5 + 10 * 2) / (10 * 4) = 0.75.
			float avgScore = (xMaxCountTotalWithoutChanges * 5 + xSumAverageMaximumScore * 2) / (xSumAverageMaximumScore * 4);

			m_cache[hash] = avgScore;

			return avgScore;
		}

		/// <summary>
		/// Up to two slashes plus any whitespace count as empty and give 0.75, as does null. "//"
		/// gives 0.75, but "///" or any other character gives 0.01.
		/// </summary>
		float CompareToEmptyLine(string str)
		{
			if (str != null)
			{
				// only slash counts, ignore all other symbols/characters
				int numSlashes = 0;
				for (int i = 0; i < str.Length; i++)
				{
					char c = str[i];
					if (c == '/' && numSlashes < 2)
					{
						numSlashes++;
						continue;
					}

					// if we matched whitespace or a single slash, that's probably OK and we keep going...
					if (char.IsWhiteSpace(c))
						continue;
					// ...but anything beyond that is "significant enough" to say it's worth using as a diff match
					return 0.01f;
				}
			}

			// it's a bit generous to match something neutral with anything else, but is relatively cheap to print
			return 0.75f;
		}
	}
}
