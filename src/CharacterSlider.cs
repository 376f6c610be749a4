/*
 * Moves each insertion or deletion sideways within the text it shares with its neighbouring
 * matches, so the highlighted characters fall on readable boundaries instead of splitting words.
 * Run walks the edit list in order. For each OnlyInLeft or OnlyInRight edit it measures how far
 * the edit can slide into the adjacent Match entries and scores every candidate offset with
 * SlidingScore. DetermineImmutable adds a bias toward edits of the same kind two entries away. Run
 * then rewrites the edit's indices and the neighbouring matches' lengths in place, inserting or
 * appending a Match entry when the edit sits at either end of the list.
 */
using Lidgren.Core;
using System.Collections.Generic;

namespace DiffCore
{
	public static class CharacterSlider
	{
		/// <summary>
		/// Edits are mutated through the list: the code assigns members via the IList indexer, so
		/// StringEdit is a reference type and edit is the same object as edits[editIndex].
		/// Inserting a leading match shifts later entries by one, and the loop compensates for
		/// that.
		/// </summary>
		public static void Run(string left, string right, IList<StringEdit> edits)
		{
			for (int editIndex = 0; editIndex < edits.Count; ++editIndex)
			{
				var edit = edits[editIndex];
				if (edit.DiffType != SequenceEditType.OnlyInLeft && edit.DiffType != SequenceEditType.OnlyInRight)
					continue;

				// Negative count of characters the edit can shift left. Example: a match "xa"
				// followed by deleted "ba" in "xaba". The last 'a' of the match equals the last
				// 'a' of the edit, giving -1. Then 'x' vs 'b' differ, so "ab" at index 1 is the
				// only other placement.
				int maxSlideLeft = 0;
				if (editIndex > 0)
				{
					var prev = edits[editIndex - 1];
					if (prev.DiffType == SequenceEditType.Match)
					{
						int len = MathUtils.Min(prev.LeftLength, prev.RightLength);
						for (int i = 0; i < len; ++i)
						{
							if (edit.LeftLength > 0)
							{
								char ll = left[prev.LeftIndex + prev.LeftLength - 1 - i];
								char nl = left[edit.LeftIndex + edit.LeftLength - 1 - i];
								if (ll != nl)
									break; // can't slide beyond this
							}

							if (edit.RightLength > 0)
							{
								char lr = right[prev.RightIndex + prev.RightLength - 1 - i];
								char nr = right[edit.RightIndex + edit.RightLength - 1 - i];
								if (lr != nr)
									break; // can't slide beyond this
							}

							// A step counts only if both non-empty sides agree, so a two-sided
							// edit slides only as far as both texts allow.
							maxSlideLeft--;
						}
					}
				}

				int maxSlideRight = 0;
				if (editIndex < edits.Count - 1)
				{
					var next = edits[editIndex + 1];
					if (next.DiffType == SequenceEditType.Match)
					{
						int len = MathUtils.Min(next.LeftLength, next.RightLength);

						for (int i = 0; i < len; ++i)
						{
							if (edit.LeftLength > 0)
							{
								char ll = left[next.LeftIndex + i];
								char nl = left[edit.LeftIndex + i];
								if (ll != nl)
									break; // can't slide beyond this
							}

							if (edit.RightLength > 0)
							{
								char lr = right[next.RightIndex + i];
								char nr = right[edit.RightIndex + i];
								if (lr != nr)
									break; // can't slide beyond this
							}

							maxSlideRight++;
						}
					}
				}

				// A range of zero leaves the current position as the only candidate.
				if (maxSlideRight - maxSlideLeft < 1)
					continue;

				// True when sliding left would swallow the entire previous match and that match is
				// not the list's first entry. The && short-circuits, so edits[editIndex - 1] is
				// only read when a previous entry exists.
				bool disallowSlideLeft = maxSlideLeft < 0 && maxSlideLeft == -edits[editIndex - 1].LeftLength && (editIndex != 1);
				// Mirror of the above for the next match, which must not be the list's last entry.
				// maxSlideRight > 0 guarantees editIndex + 1 is in range.
				bool disallowSlideRight = maxSlideRight > 0 && maxSlideRight == edits[editIndex + 1].LeftLength && (edits.Count != editIndex + 2);

				bool slideLeft;
				bool slideRight;
				DetermineImmutable(edits, editIndex, edit, left, out slideLeft, out slideRight);

				// Whitespace-only removals or insertions are pushed as far left as possible by the
				// bonus below.
				bool prefersWhitespaceChanges = false;
				if (edit.DiffType == SequenceEditType.OnlyInLeft)
				{
					if (string.IsNullOrWhiteSpace(left.Substring(edit.LeftIndex, edit.LeftLength)))
						prefersWhitespaceChanges = true;
				}
				else
				{
					if (string.IsNullOrWhiteSpace(right.Substring(edit.RightIndex, edit.RightLength)))
						prefersWhitespaceChanges = true;
				}

				float bestSlideScore = float.MinValue;
				int bestSlideAmount = 0;
				for (int i = maxSlideLeft; i <= maxSlideRight; ++i)
				{
					float score;
					if (edit.DiffType == SequenceEditType.OnlyInLeft)
						score = SlidingScore(left, edit.LeftIndex + i, edit.LeftLength);
					else
						score = SlidingScore(right, edit.RightIndex + i, edit.RightLength);

					// The extreme offset toward a like edit two entries away gains 3.5. Offsets in
					// the opposite direction lose 3.5.
					if (((i == maxSlideLeft && i < 0) && slideLeft) || ((i == maxSlideRight && i > 0) && slideRight))
						score += 3.5f;
					if ((i > 0 && slideLeft) || (i < 0 && slideRight))
						score -= 3.5f;
					// Example with maxSlideLeft = -2: offsets -2, -1 and 0 gain 30, 20 and 10, so
					// the leftmost wins unless other terms differ by more than 10.
					if (i <= 0 && prefersWhitespaceChanges)
						score += 10.0f * (MathUtils.Abs(i) + 1);
					// The extreme offset that absorbs a whole neighbouring match gains 15.
					if ((i == maxSlideLeft && disallowSlideLeft) || (i == maxSlideRight && disallowSlideRight))
						score += 15.0f;

					// A strict improvement beyond the epsilon is required, and offsets are tried
					// in ascending order, so ties keep the leftmost offset.
					if (score > bestSlideScore + 0.000001f)
					{
						bestSlideScore = score;
						bestSlideAmount = i;
					}
				}

				if (bestSlideAmount != 0)
				{
					edit.LeftIndex += bestSlideAmount;
					edit.RightIndex += bestSlideAmount;

					// A last edit has maxSlideRight = 0, so here bestSlideAmount is negative and
					// the appended match has positive length -bestSlideAmount.
					if (editIndex == edits.Count - 1)
					{
						var trailing = new StringEdit();
						trailing.DiffType = SequenceEditType.Match;
						trailing.DisplayType = SequenceEditType.Match;
						trailing.LeftIndex = edit.LeftIndex + edit.LeftLength;
						trailing.LeftLength = -bestSlideAmount;
						trailing.RightIndex = edit.RightIndex + edit.RightLength;
						trailing.RightLength = -bestSlideAmount;
						edits.Add(trailing);
					}
					else
					{
						edits[editIndex + 1].LeftIndex += bestSlideAmount;
						edits[editIndex + 1].LeftLength -= bestSlideAmount;
						edits[editIndex + 1].RightIndex += bestSlideAmount;
						edits[editIndex + 1].RightLength -= bestSlideAmount;
					}

					// A first edit has maxSlideLeft = 0, so the slide is positive and the new
					// leading match covers everything before the moved edit. The increment keeps
					// editIndex on the same edit after the insert.
					if (editIndex == 0)
					{
						var leading = new StringEdit();
						leading.DiffType = SequenceEditType.Match;
						leading.DisplayType = SequenceEditType.Match;
						leading.LeftIndex = 0;
						leading.LeftLength = edit.LeftIndex;
						leading.RightIndex = 0;
						leading.RightLength = edit.RightIndex;
						edits.Insert(0, leading);
						++editIndex;
					}
					else
					{
						// The previous match grows or shrinks by the same amount the next match
						// shrank or grew, so total coverage is unchanged.
						edits[editIndex - 1].LeftLength += bestSlideAmount;
						edits[editIndex - 1].RightLength += bestSlideAmount;
					}
				}
			}
		}

		// the higher the better
		// this is by far the biggest source for possibly merging words together in a way that sucks
		private static float SlidingScore(string side, int index, int length)
		{
			float score = 0.0f;

			// reward line-end
			if (index + length == side.Length)
				score += 3.300f;

			bool requireSpaceOnLeft = true;
			bool requireSpaceOnRight = true;

			// One leading whitespace character is skipped so classification uses the first visible
			// character.
			int startIndex = index;
			char first = side[startIndex];
			if (char.IsWhiteSpace(first))
			{
				if (startIndex + 1 < side.Length)
				{
					startIndex = index + 1;
					first = side[startIndex];
				}
			}

			// Steps back over one trailing whitespace character, unless that would reach index 0.
			char last = side[index + length - 1];
			if (char.IsWhiteSpace(last))
			{
				if ((index + length - 2) > 0)
					last = side[index + length - 2];
			}

			// Single-character spans are not classified by their first and last character, so both
			// require flags stay true and the -4 word-split penalties below cannot apply.
			if (length != 1)
			{
				switch (first)
				{
					case '&':
					case '|':
						if (startIndex + 1 < side.Length && side[startIndex + 1] == first)
							score += 5.4f; // &&
						else
							score += 4.0f; // &
						break;
					case '(': score += 4.000f; break;
					case '[': score += 4.000f; break;
					case '{': score += 4.000f; break;
					case '"': score += 4.000f; break;
					case ',': score += 4.000f; break;

					default:
						if (!char.IsLetterOrDigit(first))
							score += 0.6f;
						else
						{
							// Starting on a letter or digit means a letter or digit just outside
							// the span would split a word.
							requireSpaceOnLeft = false;
							if (char.IsUpper(first))
								score += 3.7f;
						}
						break;
				}

				switch (last)
				{
					case ')': score += 4.100f; break;
					case ']': score += 4.100f; break;
					case '}': score += 4.100f; break;
					case '"': score += 4.100f; break;
					case ',': score += 4.100f; break;

					default:
						if (!char.IsLetterOrDigit(last))
							score += 0.7f;
						else
							requireSpaceOnRight = false;
						break;
				}
			}

			if (index > 0)
			{
				char leftOfStart = side[index - 1];
				// A tiny penalty when the boundary character repeats just outside the span, which
				// breaks ties between equivalent positions.
				if (first == leftOfStart)                 // esp for "test"
					score -= 0.01f;

				switch (leftOfStart)
				{
					case '(':
					case '[':
					case '{':
					case ')':
					case ']':
					case '}':
					case ',': score += 3.000f; break; // bonus to touching parens, brackets

					case '.':
						// A '.' before the span earns a bonus only if the span does not start with
						// a digit, so decimal numbers are not split at the point.
						if (!char.IsDigit(first))
							score += 1.950f;
						break;

					default:
						if (!char.IsLetterOrDigit(leftOfStart))
							score += 0.5f;
						else
						{
							if (!requireSpaceOnLeft)
								score += -4.0f;
						}
						break;
				}
			}

			if ((index + length) < side.Length)
			{
				char rightOfEnd = side[index + length];
				if (last == rightOfEnd)                       // esp for "test"
					score -= 0.01f;

				switch (rightOfEnd)
				{
					case '(':
					case '[':
					case '{':
					case ')':
					case ']':
					case '}':
					case ',': score += 3.050f; break;

					case '.':
						if (!char.IsDigit(last))
							score += 1.900f;
						break;

					default:
						if (!char.IsLetterOrDigit(rightOfEnd))
							score += 0.505f;
						else
						{
							if (!requireSpaceOnRight)
								score += -4.0f;
						}
						break;
				}
			}

			return score;
		}

		/// <summary>
		/// slideLeft or slideRight is set when the entry two positions away, across one match, is
		/// the same kind of edit or Changed. The flag is cleared when this edit and that one sit at
		/// opposite ends of the list.
		/// </summary>
		private static void DetermineImmutable(IList<StringEdit> edits, int editIndex, StringEdit edit, string left, out bool slideLeft, out bool slideRight)
		{
			slideLeft = slideRight = false;

			if (editIndex - 2 >= 0)
			{
				var pre = edits[editIndex - 2];
				slideLeft = (pre.DiffType == edit.DiffType || pre.DiffType == SequenceEditType.Changed);
				if (slideLeft && IsTrailing(editIndex, edits, left) && IsLeading(editIndex - 2, edits, left))
					slideLeft = false;
			}

			if (editIndex + 2 < edits.Count)
			{
				var nxt = edits[editIndex + 2];
				slideRight = (nxt.DiffType == edit.DiffType || nxt.DiffType == SequenceEditType.Changed);
				if (slideRight && IsLeading(editIndex, edits, left) && IsTrailing(editIndex + 2, edits, left))
					slideRight = false;
			}
		}

		/// <summary>
		/// An entry counts as leading if it is first, or second after a Match whose left text is
		/// empty or whitespace only.
		/// </summary>
		private static bool IsLeading(int index, IList<StringEdit> edits, string left)
		{
			if (index == 0)
				return true;

			if (index == 1)
			{
				var lead = edits[0];
				return (lead.DiffType == SequenceEditType.Match && string.IsNullOrWhiteSpace(left.Substring(lead.LeftIndex, lead.LeftLength)));
			}

			return false;
		}

		/// <summary>
		/// Mirror of IsLeading for the list's end, using the current edit count.
		/// </summary>
		private static bool IsTrailing(int index, IList<StringEdit> edits, string left)
		{
			if (index == edits.Count - 1)
				return true;

			if (index == edits.Count - 2)
			{
				var trail = edits[edits.Count - 1];
				return (trail.DiffType == SequenceEditType.Match && string.IsNullOrWhiteSpace(left.Substring(trail.LeftIndex, trail.LeftLength)));
			}

			return false;
		}
	}
}
