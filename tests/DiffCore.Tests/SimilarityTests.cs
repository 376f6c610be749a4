/*
 * Tests for LineSimilarityCache: each test scores line pairs through the slow path and checks
 * their relative ordering, fixed scores for empty, whitespace-only and very long lines, and that
 * scored pairs can then be read back from the fast lookup.
 */
using DiffCore;
using Xunit;

namespace DiffCore.Tests
{
	public class SimilarityTests
	{
		static float Similarity(LineSimilarityCache cache, string left, string right)
		{
			return cache.GetSimilaritySlow(left, right, HashHelper.HashExact(left), HashHelper.HashExact(right));
		}

		[Fact]
		public void RanksIdenticalWhitespaceCommentedAndUnrelatedLines()
		{
			var cache = new LineSimilarityCache();
			const string line = "int value = Compute(a, b);";

			float identical = Similarity(cache, line, line);
			// The same line with a leading tab and two trailing spaces must score below the
			// identical pair but above the commented variants.
			float whitespace = Similarity(cache, line, "	" + line + "  ");
			float commentedLeft = Similarity(cache, "//  " + line, line);
			float commentedRight = Similarity(cache, line, "// " + line);
			float unrelated = Similarity(cache, line, "return next;");

			Assert.True(identical > whitespace, identical + " > " + whitespace);
			Assert.True(whitespace > commentedLeft, whitespace + " > " + commentedLeft);
			// Commented lines are pinned to 800..900 on both sides, a different scale from the
			// sub-1.0 values asserted for unrelated lines.
			Assert.InRange(commentedLeft, 800, 900);
			Assert.InRange(commentedRight, 800, 900);
			Assert.True(commentedLeft > unrelated, commentedLeft + " > " + unrelated);
			Assert.True(unrelated < 1.0f);

			// The lookup succeeds only because the slow call above already scored this exact pair;
			// a hash pair never scored must miss.
			Assert.True(cache.TryGetSimilarityFast(HashHelper.HashExact(line), HashHelper.HashExact("	" + line + "  "), out float cached));
			Assert.Equal(whitespace, cached);
			Assert.False(cache.TryGetSimilarityFast(HashHelper.HashExact(line), HashHelper.HashExact("never compared"), out _));
		}

		[Fact]
		public void SimilarLinesScoreAboveDifferentOnes()
		{
			var cache = new LineSimilarityCache();
			float oneDigit = Similarity(cache, "int count = 10;", "int count = 20;");
			float otherCall = Similarity(cache, "int count = 10;", "Console.WriteLine(text);");
			// 0.34 is the bar this test treats as similar enough to pair, per its message.
			Assert.True(oneDigit > 0.34f, "similar enough to pair: " + oneDigit);
			Assert.True(otherCall < oneDigit, otherCall + " < " + oneDigit);
		}

		[Fact]
		public void EmptyAndHugeLinesHaveFixedScores()
		{
			var cache = new LineSimilarityCache();
			Assert.Equal(0.75f, Similarity(cache, "", "  // "));
			Assert.Equal(0.01f, Similarity(cache, "   ", "x"));
			// A bare comment marker on either side must still yield a finite score.
			Assert.True(float.IsFinite(Similarity(cache, "//", "x = 1;")));
			Assert.True(float.IsFinite(Similarity(cache, "x = 1;", "//")));
			var huge = new string('a', 1500) + "b";
			// Two 1501-character lines differing only in their last character score exactly zero.
			Assert.Equal(0.0f, Similarity(cache, huge, new string('a', 1500) + "c"));
		}
	}
}
