using System;
using System.Collections.Generic;

using Lidgren.Core;

namespace DiffCore
{
	/// <summary>
	/// Scores candidate positions for an insert or delete block. It prefers blocks that open with a
	/// bracket or tag and close with the matching end, at low indentation.
	/// </summary>
	class LinesNodeSlider : NodeSliderBase<string, LineEdit>
	{
		enum TagType
		{
			None,
			Start,
			End
		}

		readonly int m_spacesPerTab;

		/// <summary>
		/// Filled only by the slideAmount 0 call. NodeSliderBase.Perform always scores 0 before any
		/// nonzero slide, so later deltas compare against the current edit.
		/// </summary>
		int m_noSlideMatchingLines = 0;
		int m_noSlideNonMatchingLines = 0;

		public LinesNodeSlider(LinesDiffer differ, int spacesPerTab)
			: base(differ)
		{
			m_spacesPerTab = spacesPerTab;
		}

		// this code is a bit inefficient but it should trigger so rarely it won't be noticeable, shouldn't call it too often though
		protected void SumMatchingLines(IList<string> leftLines, IList<string> rightLines, List<LineEdit> edits, int editIndex, int slideAmount, out int numMatchingLines, out int numNonMatchingLines)
		{
			// find number of lines that match between the node and node slid in each direction
			// there's lines on either side of slide node
			int lastMatchingLines, lastNonMatchingLines;
			if (editIndex > 0)
			{
				// The slide shortens the preceding match when negative and skips the first lines
				// of the following match when positive, so lines the edit moves over are not
				// counted.
				CountMatchingLines(leftLines, rightLines, edits[editIndex - 1], out lastMatchingLines, out lastNonMatchingLines, 0, slideAmount);
			}
			else
			{
				lastMatchingLines = 0; lastNonMatchingLines = 0;
			}
			int nextMatchingLines, nextNonMatchingLines;
			if (editIndex < edits.Count - 1)
			{
				CountMatchingLines(leftLines, rightLines, edits[editIndex + 1], out nextMatchingLines, out nextNonMatchingLines, slideAmount, 0);
			}
			else
			{
				nextMatchingLines = 0; nextNonMatchingLines = 0;
			}

			numMatchingLines = lastMatchingLines + nextMatchingLines;
			numNonMatchingLines = lastNonMatchingLines + nextNonMatchingLines;
		}

		protected override SequenceEditType IsEditMatchOrChanged(LineEdit edit)
		{
			if (edit.LeftLength != edit.RightLength)
				return SequenceEditType.Changed;

			var differ = m_differ as LinesDiffer;
			bool ignoreWhitespace = differ.Rules.IgnoreWhitespaceLengthChanges;

			for (int i = 0; i < edit.LeftLength; i++)
			{
				int leftIndex = edit.LeftIndex + i;
				int rightIndex = edit.RightIndex + i;
				// With whitespace length changes ignored, anything short of full similarity still
				// counts as a change.
				bool isChange = ignoreWhitespace ? differ.IsLeftRightSimilar(leftIndex, rightIndex) < 1.0f : !differ.IsLeftRightExactlyEqual(leftIndex, rightIndex);
				if (isChange)
					return SequenceEditType.Changed;
			}

			return SequenceEditType.Match;
		}

		protected override float SlidingScore(IList<string> leftLines, IList<string> rightLines, List<LineEdit> edits, int editIndex, int slideAmount)
		{
			var edit = edits[editIndex];
			IList<string> lines;
			int startIndex;
			int editLength;
			if (edit.DiffType == SequenceEditType.OnlyInLeft)
			{
				lines = leftLines;
				startIndex = edit.LeftIndex;
				editLength = edit.LeftLength;
			}
			else
			{
				lines = rightLines;
				startIndex = edit.RightIndex;
				editLength = edit.RightLength;
			}

			// The unslid position gets a small head start, so a slide must score strictly higher
			// to win.
			float totalScore = (slideAmount == 0) ? 0.01f : 0.0f;

			// check the start of the moving part
			int startEditLine = startIndex + slideAmount;
			TagType startTagType = ClassifyLine(lines[startEditLine], out var startWhitespacePenalty);
			if (startTagType == TagType.Start)
			{
				// scale up slide distance when the lines being slid are indented (prefer movement at a lower indent level)
				float indentPixels = DiffHelper.GetIndentationAmount(lines[startEditLine].AsSpan(), m_spacesPerTab);
				// An indentation amount of 8 gives 10 - 0.4 = 9.6.
				float startScore = 10 - (indentPixels * 0.05f);
				totalScore += startScore;
			}
			else if (startTagType == TagType.End)
			{
				totalScore -= 10;
			}

			// reject sliding past other whitespace, this causes bad diffs
			float totalWhitespacePenalty = 0;
			// Each blank line inside the block costs 0.2, or 0.1 for the first one. The loop stops
			// once the total reaches 1.0.
			for (int j = 0; j < editLength - 1; j++) // ignore penalty for last blank line
			{
				if (string.IsNullOrWhiteSpace(lines[startEditLine + j]))
				{
					float wsPenalty = 0.2f;
					if ((j == editLength - 1) || (j == 0))
						wsPenalty = 0.1f;
					totalScore -= wsPenalty;
					totalWhitespacePenalty += wsPenalty;
					if (totalWhitespacePenalty >= 1.0f)
						break;

				}
			}

			// check the end of the moving part
			int endEditLine = startEditLine + editLength - 1;
			// skip a trailing blank line
			if (editLength > 1 && string.IsNullOrWhiteSpace(lines[endEditLine]))
				endEditLine--;

			TagType endTagType = ClassifyLine(lines[endEditLine], out int endWhitespacePenalty);
			if (endTagType == TagType.End)
			{
				// scale up slide distance when the lines being slid are indented (prefer movement at a lower indent level)
				float indentPixels = DiffHelper.GetIndentationAmount(lines[endEditLine].AsSpan(), m_spacesPerTab);
				float endScore = 10 - (indentPixels * 0.05f);
				totalScore += endScore;
			}
			else if (endTagType == TagType.Start)
			{
				totalScore -= 10;
			}

			// A tab costs 4 and a space costs 1. Two leading tabs on the start line plus four
			// spaces on the end line give 12, which costs 1.2.
			int whitespacePenaltyTotal = startWhitespacePenalty + endWhitespacePenalty;
			totalScore -= 0.1f * whitespacePenaltyTotal;

			// Rewards a block bounded by two lines that start with '#'.
			if (lines[startEditLine].Length > 0 && lines[startEditLine][0] == '#' && lines[endEditLine].Length > 0 && lines[endEditLine][0] == '#')
				totalScore += 0.5f;

			// reward aligned indentation
			if (lines[startEditLine].Length > 0 && (lines[endEditLine].Length > 0 && (lines[endEditLine][0] == lines[startEditLine][0])))
				totalScore += 0.05f;

			// a slide that matches more lines around the edit scores higher than no slide
			float similarLines = 0.0f;
			if (slideAmount == 0)
			{
				SumMatchingLines(leftLines, rightLines, edits, editIndex, slideAmount, out m_noSlideMatchingLines, out m_noSlideNonMatchingLines);
				similarLines = 0.0f;
			}
			else
			{
				SumMatchingLines(leftLines, rightLines, edits, editIndex, slideAmount, out var numMatchingLines, out var numNonMatchingLines);

				// subtract the non-slide from the slide, if numMatchingLines increases by positive amount
				int deltaMatching = numMatchingLines - m_noSlideMatchingLines;
				int deltaNonMatching = numNonMatchingLines - m_noSlideNonMatchingLines;
				// For example, two more matching lines and one fewer non-matching line give 3
				// times the bonus.
				similarLines = (deltaMatching - deltaNonMatching) * MagicNumbers.kNodeSlidingEqualityBonus;
				totalScore += similarLines;
			}

			// reward sliding next to an edit of the same type beyond the neighbouring edit
			if (slideAmount < 0 && editIndex > 1)
			{
				// This is the edit beyond the neighbour. The bonus applies only when the slide
				// crosses that whole neighbour, leaving this edit directly beside it.
				var previousEdit = edits[editIndex - 2];
				// must only match up to the previous move upwards
				if (slideAmount == -edits[editIndex - 1].LeftLength)
				{
					if (previousEdit.DiffType == edit.DiffType)
						totalScore += 25;
					else if (previousEdit.DiffType != SequenceEditType.Match)
						totalScore += 3.5f;
				}
			}
			else if (slideAmount > 0 && editIndex < edits.Count - 2)
			{
				var previousEdit = edits[editIndex + 2];
				if (slideAmount == edits[editIndex + 1].LeftLength)
				{
					if (previousEdit.DiffType == edit.DiffType)
						totalScore += 25;
					else if (previousEdit.DiffType != SequenceEditType.Match)
						totalScore += 3.5f;
				}
			}

			// scoring above/below for more stuff moving "within" a region
			if (editIndex > 1 && editIndex < edits.Count - 1)
			{
				var previousEdit = edits[editIndex - 1];
				var nextEdit = edits[editIndex + 1];
				// Applies only when both neighbours share a type and the slide spans the whole of
				// one of them.
				if (previousEdit.DiffType == nextEdit.DiffType)
				{
					// only apply the bonus if we line up with one of the matches
					if ((slideAmount > 0 && slideAmount == nextEdit.LeftLength) || (slideAmount < 0 && slideAmount == -previousEdit.LeftLength))
						totalScore += 5.0f;
				}
			}

			return totalScore;
		}

		/// <summary>
		/// Leading tabs add 4 and spaces add 1 to the penalty. '{', '[' and '&lt;' start a block,
		/// while '}', ']' and "&lt;/" end one. Blank lines are None and still report their
		/// whitespace penalty.
		/// </summary>
		TagType ClassifyLine(string line, out int whitespacePenalty)
		{
			whitespacePenalty = 0;
			int i;
			for (i = 0; i < line.Length; i++)
			{
				var c = line[i];
				if (c == '\t')
					whitespacePenalty += 4;
				else if (c == ' ')
					whitespacePenalty += 1;
				else
					break;
			}

			if (i == line.Length)
				return TagType.None;

			char firstChar = line[i];
			if (firstChar == '{' || firstChar == '[')
				return TagType.Start;

			if (firstChar == '}' || firstChar == ']')
				return TagType.End;

			if (firstChar == '<')
			{
				i++;
				if (i == line.Length)
					return TagType.None;
				if (line[i] == '/')
					return TagType.End;

				return TagType.Start;
			}

			return TagType.None;
		}

		static void CountMatchingLines(IList<string> leftLines, IList<string> rightLines, LineEdit edit, out int matchingLines, out int nonMatchingLines, int pushStart, int pushEnd)
		{
			matchingLines = 0;
			nonMatchingLines = 0;

			// offset where the match may appear to be an "open space"
			int leftOffset = MathUtils.Max(edit.LeftLength - edit.RightLength, 0);
			int rightOffset = MathUtils.Max(edit.RightLength - edit.LeftLength, 0);

			int numToCheck = edit.LeftLength + pushEnd;
			// This clamps the last index to Count - 1. For example, with Count 10 and a last index
			// of 11, rem is -1, numToCheck drops by 2, and the last index becomes 9.
			int remLeftLines = leftLines.Count - (edit.LeftIndex + leftOffset + numToCheck - 1);
			if (remLeftLines <= 0)
				numToCheck += remLeftLines - 1;

			int remRightLines = rightLines.Count - (edit.RightIndex + rightOffset + numToCheck - 1);
			if (remRightLines <= 0)
				numToCheck += remRightLines - 1;

			for (int i = pushStart; i < numToCheck; ++i)
			{
				int li = edit.LeftIndex + leftOffset + i;
				int ri = edit.RightIndex + rightOffset + i;

				// Uses exact string equality, so whitespace differences count as non-matching.
				if (leftLines[li] == rightLines[ri])
					matchingLines++;
				else
					nonMatchingLines++;
			}
		}
	}
}
