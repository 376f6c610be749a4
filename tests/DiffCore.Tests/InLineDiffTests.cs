/*
 * Tests character-level diffing of single lines. FastStringDiffer.Perform turns two strings into
 * StringEdits, and CharacterSlider.Run may then shift insertions along repeated text. Perform
 * optionally slides, checks that each DisplayType still equals its DiffType, and has
 * AssertRebuilds check that the edits tile both strings. The result is rendered as text for
 * comparison with the expected string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DiffCore;
using Xunit;

namespace DiffCore.Tests
{
	public class InLineDiffTests
	{
		// the edits follow each other and rebuild both strings; returns "Type[left|right]" per edit
		static string AssertRebuilds(string left, string right, List<StringEdit> edits)
		{
			// Each edit must start where the previous one ended on both sides, and matched spans
			// must hold equal text.
			int leftIndex = 0, rightIndex = 0;
			foreach (var edit in edits)
			{
				Assert.Equal(leftIndex, edit.LeftIndex);
				Assert.Equal(rightIndex, edit.RightIndex);
				if (edit.DiffType == SequenceEditType.Match)
					Assert.Equal(left.Substring(edit.LeftIndex, edit.LeftLength), right.Substring(edit.RightIndex, edit.RightLength));
				leftIndex += edit.LeftLength;
				rightIndex += edit.RightLength;
			}
			Assert.Equal(left.Length, leftIndex);
			Assert.Equal(right.Length, rightIndex);
			return string.Join(" ", edits.Select(e => e.DiffType + "[" + left.Substring(e.LeftIndex, e.LeftLength) + "|" + right.Substring(e.RightIndex, e.RightLength) + "]"));
		}

		static string Perform(string left, string right, bool slide)
		{
			var edits = FastStringDiffer.Perform(left.AsSpan(), right.AsSpan());
			if (slide)
				CharacterSlider.Run(left, right, edits);
			// In these cases neither diffing nor sliding sets a display type that differs from the
			// edit type.
			Assert.All(edits, e => Assert.Equal(e.DiffType, e.DisplayType));
			return AssertRebuilds(left, right, edits);
		}

		[Fact]
		public void FastStringDifferGivesEditsThatRebuildBothLines()
		{
			// Changed pairs the left span with the right span at the same place: '1' against '2'.
			Assert.Equal("Match[int count = |int count = ] Changed[1|2] Match[0;|0;]", Perform("int count = 10;", "int count = 20;", false));
			Assert.Equal("Match[foo(a, |foo(a, ] OnlyInRight[|c, ] Match[b)|b)]", Perform("foo(a, b)", "foo(a, c, b)", false));
			Assert.Equal("Match[call(|call(] OnlyInLeft[x, |] Match[y)|y)]", Perform("call(x, y)", "call(y)", false));
			// An empty left side gives one insertion covering the whole right string.
			Assert.Equal("OnlyInRight[|abc]", Perform("", "abc", false));
		}

		[Fact]
		public void CharacterSliderMovesInsertionToPreferredPlace()
		{
			// Without sliding, the inserted ', a' follows the first a. With sliding, the same
			// insertion becomes 'a, ' right after '(', and the match after it begins with 'a'.
			Assert.Equal("Match[call(a|call(a] OnlyInRight[|, a] Match[);|);]", Perform("call(a);", "call(a, a);", false));
			Assert.Equal("Match[call(|call(] OnlyInRight[|a, ] Match[a);|a);]", Perform("call(a);", "call(a, a);", true));
		}

		[Fact]
		public void CharacterSliderAddsTrailingMatchWhenLastEditSlides()
		{
			// added whitespace at the end slides in front of the trailing space, which becomes a match on both sides
			Assert.Equal("Match[f(a),|f(a),] OnlyInRight[| ] Match[ | ]", Perform("f(a), ", "f(a),  ", true));
		}
	}
}
