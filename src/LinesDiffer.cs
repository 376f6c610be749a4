/*
 * Computes a line-based diff between two string arrays. The constructor hashes every line of both
 * sides three ways: exact, whitespace-ignoring, and a line-matching hash that HashIgnoreWhitespace
 * returns as an out value. It also gives each left line a content weight. Perform builds lookup
 * tables and prefix sums from the line-matching hashes, runs the base sequence diff, then applies
 * a chain of post-passes, each followed by MergeConsecutive and FixupZeroLengthIndices when it
 * changed anything. FindLCS reads those tables, so PrepareLCS must have run first. MergeChange
 * pairs an OnlyInLeft block with an OnlyInRight block through a SimilarDiffer on just those lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using DiffCore.Internal;
using Lidgren.Core;

namespace DiffCore
{
	/// <summary>
	/// Every comparison override answers from per-line hash arrays indexed like m_left and m_right;
	/// only IsLeftRightExactlyEqual also compares the strings.
	/// </summary>
	public sealed class LinesDiffer : SequenceDiffer<string, LineEdit>
	{
		/// <summary>
		/// A zero value marks an empty or whitespace-only line, as IsLeftEmptyOrWhitespace and
		/// IsRightEmptyOrWhitespace read it.
		/// </summary>
		private readonly uint[] m_noWhiteSpaceLeftHashes;
		private readonly uint[] m_noWhiteSpaceRightHashes;
		/// <summary>
		/// Line-matching hashes are the keys FindLCS matches runs on; the lookup tables and prefix
		/// sums are built from them.
		/// </summary>
		private readonly uint[] m_lineMatchingLeftHashes;
		private readonly uint[] m_lineMatchingRightHashes;
		/// <summary>
		/// IsLeftRightExactlyEqual uses exact hashes as a quick reject before comparing strings;
		/// IsLeftExactlyEqual and IsRightExactlyEqual compare only these.
		/// </summary>
		private readonly uint[] m_exactLeftHashes;
		private readonly uint[] m_exactRightHashes;
		/// <summary>
		/// Only the left side has weights because LinesWeighTokensForLCS sums them over the left
		/// lines of a run.
		/// </summary>
		private readonly float[] m_leftWeights;
		private LineSimilarityCache m_similarityCache;
		/// <summary>
		/// FindLCS sets this from the rules on each call, and LinesWeighTokensForLCS reads it
		/// during that search.
		/// </summary>
		private bool m_linesLCSDistanceHintEnabled;
		/// <summary>
		/// Maps a right line-matching hash to an offset in m_lookupData, where a count is followed
		/// by that many ascending right indices.
		/// </summary>
		private LookupUInt32<int> m_lookupEntries;
		/// <summary>
		/// Same layout as m_lookupEntries, keyed by the hash of four consecutive right
		/// line-matching hashes.
		/// </summary>
		private LookupUInt32<int> m_quadLookupEntries;
		private int[] m_lookupData;
		private int[] m_quadLookupData;
		/// <summary>
		/// Prefix sums with one more slot than lines: entry k holds the wrapping uint sum of the
		/// first k line-matching hashes.
		/// </summary>
		private uint[] m_leftSums;
		private uint[] m_rightSums;

		public LinesDiffer(TimingBase timing, DiffRules rules, LineSimilarityCache similarityCache, string[] left, string[] right) : base(timing, rules, left, right)
		{
			m_left = left;
			m_right = right;

			m_noWhiteSpaceLeftHashes = new uint[left.Length];
			m_exactLeftHashes = new uint[left.Length];
			m_lineMatchingLeftHashes = new uint[left.Length];
			m_leftWeights = new float[left.Length];

			m_noWhiteSpaceRightHashes = new uint[right.Length];
			m_lineMatchingRightHashes = new uint[right.Length];
			m_exactRightHashes = new uint[right.Length];

            m_similarityCache = similarityCache;

            string delims = rules.Delimiters;
			// Each iteration writes only slot i of each array, so iterations never touch the same
			// element.
			Parallel.For(0, m_noWhiteSpaceLeftHashes.Length, i =>
				{
					string s = left[i];
					m_noWhiteSpaceLeftHashes[i] = HashHelper.HashIgnoreWhitespace(s.AsSpan(), true, delims, true, out uint lineMatching);
					m_exactLeftHashes[i] = HashHelper.HashExact(s);
					m_lineMatchingLeftHashes[i] = lineMatching;

					m_leftWeights[i] = GetBaseWeight(s);
				}
			);
			Parallel.For(0, m_noWhiteSpaceRightHashes.Length, i =>
				{
					string s = right[i];
					m_noWhiteSpaceRightHashes[i] = HashHelper.HashIgnoreWhitespace(s.AsSpan(), true, delims, true, out uint lineMatching);
					m_exactRightHashes[i] = HashHelper.HashExact(s);
					m_lineMatchingRightHashes[i] = lineMatching;
				}
			);
        }

		public override List<LineEdit> Perform(TimingBase timing, IDiffProgress progress, PerformDiffFlags performFlags, List<LineEdit> initialEdits = null)
		{
			PrepareLCS(progress);
			// A cancel during PrepareLCS can leave the tables half built, so the diff stops before
			// the base run reads them.
			if (progress != null && progress.IsCancelled)
				return new List<LineEdit>();

			List<LineEdit> edits = base.Perform(timing, progress, performFlags, initialEdits);
			if (progress != null && progress.IsCancelled)
				return edits;

			// create diff inside changed matches
			if ((this.m_rules.Features & DifferFeatures.PostCreateChangedEdits) == DifferFeatures.PostCreateChangedEdits)
			{
				bool anyChanged = false;
				// The pieces inserted at i are visited next. Changed pieces are skipped, and Match
				// pieces hold only exactly equal lines, so MakeChangeFromMatch returns null for
				// them.
				for (int i = 0; i < edits.Count; ++i)
				{
					var edit = edits[i];
					if (edit.DiffType != SequenceEditType.Match)
						continue;

					// This is lineDiff specific. We wish to unmatch some lines in matched blocks that aren't equal
					ArrList<LineEdit> unmatched = MakeChangeFromMatch(edit);
					if (unmatched != null)
					{
						edits.RemoveAt(i);
						for (int u = 0; u < unmatched.Count; ++u)
						{
							edits.Insert(i + u, unmatched[u]);
						}

						anyChanged = true;
					}
				}

				// Fix en-mass
				if (anyChanged)
				{
					// Merging runs once after the loop rather than per split, so the positions i
					// walks over stay valid while edits are being replaced.
					MergeConsecutive(edits);
					FixupZeroLengthIndices(edits);
				}
			}

			// Return special node sliding
			bool anyNodeSlide = false;
			if ((this.m_rules.Features & DifferFeatures.UseNodeSliding) == DifferFeatures.UseNodeSliding)
			{
				// Lines, so it's different!
				LinesNodeSlider nodeSlider = new LinesNodeSlider(this, m_rules.SpacesPerTab);
				// The returned flag forces the merge and index fixup below even when no empty edit
				// was removed.
				anyNodeSlide = nodeSlider.Perform(m_left, m_right, edits);
			}
            if (progress != null && progress.IsCancelled)
                return new List<LineEdit>();

            // Remove any zero length edits
            if (RemoveEmptyEdits(edits) > 0 || anyNodeSlide)
			{
				MergeConsecutive(edits);
				FixupZeroLengthIndices(edits);
			}

			// fix up line splitters: OnlyInLeft, OnlyInRight swapped for instance should be fixed
			if ((this.m_rules.Features & DifferFeatures.FixLineSplitters) == DifferFeatures.FixLineSplitters)
			{
				// FixSplitEdits reorders interleaved OnlyIn triples so their same-type edits
				// become neighbours for MergeConsecutive to join.
				if (FixSplitEdits(edits) > 0)
				{
					MergeConsecutive(edits);
					FixupZeroLengthIndices(edits);
				}
			}
            if (progress != null && progress.IsCancelled)
                return new List<LineEdit>();

            // Find matched sections
            if ((this.m_rules.Features & DifferFeatures.PostCreateChangedEdits) == DifferFeatures.PostCreateChangedEdits)
			{
				if (CreateChanged(timing, progress, edits, false) > 0)
				{
					MergeConsecutive(edits);
					FixupZeroLengthIndices(edits);
				}
			}
            if (progress != null && progress.IsCancelled)
                return new List<LineEdit>();

            // Line based specific: find whitespace matched lines that are actually exactly the same and mark them as match instead
            // (Changed(s) with same length is seen as whitespace only change)
            if (FindExactMatchesInChanged(edits) > 0)
			{
				MergeConsecutive(edits);
				FixupZeroLengthIndices(edits);
			}

			// any post removal
			RemoveLockedEdits(edits);

			// Go away
			return edits;
		}

		/// <summary>
		/// Splits Changed edits into Match and Changed runs by comparing lines pairwise at the same
		/// offset, and returns how many edits were split. For example, a 4/4 Changed edit whose
		/// only equal pair is at offset 2 becomes Changed(2), Match(1), Changed(1). An edit with no
		/// equal pair is left untouched.
		/// </summary>
		private int FindExactMatchesInChanged(List<LineEdit> edits)
		{
			bool ignoreWhitespaceLengthChanges = m_rules.IgnoreWhitespaceLengthChanges;

			int changed = 0;
			for (int i = 0; i < edits.Count; ++i)
			{
				var edit = edits[i];
				if(edit.DiffType != SequenceEditType.Changed)
					continue;

				// find Matches!
				int min = MathUtils.Min(edit.LeftLength, edit.RightLength);
				List<LineEdit> newMatches = null;
				for(int j=0;j< min; ++j)
				{
					bool areEqual = false;
					// Here equal means the whitespace-ignoring hashes agree, because
					// IsLeftRightSimilar returns exactly 0 or 1.
					if (ignoreWhitespaceLengthChanges) // needs to be "almost" exact
						areEqual = IsLeftRightSimilar(edit.LeftIndex + j, edit.RightIndex + j) >= 1.0f;
					else
						areEqual = IsLeftRightExactlyEqual(edit.LeftIndex + j, edit.RightIndex + j);

					if (areEqual)
					{
						if(newMatches == null)
						{
							// first edit? then add a flag to the start of the range to show that
							// there is nothing in the start of the range
							newMatches = new List<LineEdit>(4);
							// The j unequal pairs before the first equal pair stay together as one
							// leading Changed block.
							if (j > 0)
							{
								LineEdit startEdit = new LineEdit();
								startEdit.LeftIndex = edit.LeftIndex;
								startEdit.LeftLength = j;
								startEdit.RightIndex = edit.RightIndex;
								startEdit.RightLength = j;
								startEdit.DiffType = SequenceEditType.Changed;
								startEdit.DisplayType = SequenceEditType.Changed;
								newMatches.Add(startEdit);
							}
						}

						// add to existing or new entry
                        var lastOne = newMatches.Count == 0 ? null : newMatches[newMatches.Count - 1];
						if (lastOne != null && lastOne.DiffType == SequenceEditType.Match)
						{
							// merge
							lastOne.LeftLength += 1;
							lastOne.RightLength += 1;
						}
						else
						{
							LineEdit newOne = new LineEdit();
							newOne.LeftIndex = edit.LeftIndex + j;
							newOne.LeftLength = 1;
							newOne.RightIndex = edit.RightIndex + j;
							newOne.RightLength = 1;
							newOne.DiffType = SequenceEditType.Match;
							newOne.DisplayType = SequenceEditType.Match;
							newMatches.Add(newOne);
						}
					}
					else
					{
						// Before the first equal pair nothing is recorded; those lines are covered
						// later by the leading Changed block.
						if(newMatches != null)
						{
							// add as new, and merge backwards so we minimize number of entries and leave the rest
							// as it was previously
							var lastOne = newMatches[newMatches.Count - 1];
							if (lastOne.DiffType == SequenceEditType.Changed)
							{
								lastOne.LeftLength += 1;
								lastOne.RightLength += 1;
							}
							else
							{
								LineEdit newOne = new LineEdit();
								newOne.LeftIndex = edit.LeftIndex + j;
								newOne.LeftLength = 1;
								newOne.RightIndex = edit.RightIndex + j;
								newOne.RightLength = 1;
								newOne.DiffType = SequenceEditType.Changed;
								newOne.DisplayType = SequenceEditType.Changed;
								newMatches.Add(newOne);
							}
						}
					}
				}

				// whole range match?
				if(newMatches != null)
				{
					edits.RemoveAt(i);
					// Inserting in reverse at i keeps the pieces in order. i then jumps to the
					// last piece, so the outer ++i continues with the next original edit.
					for (int n = newMatches.Count - 1; n >= 0; n--)
					{
						edits.Insert(i, newMatches[n]);
					}
					i += newMatches.Count - 1;
                    changed++;
                }
			}
			return changed;
		}

		// Fix up the lines being splitted
		private int FixSplitEdits(List<LineEdit> edits)
		{
			int changed = 0;
			// Stopping at Count-3 guarantees that c exists; after a swap the next step examines c,
			// b and the edit after them.
			for (int i = 0; i < edits.Count - 2; ++i)
			{
				var a = edits[i];
				var b = edits[i + 1];
				var c = edits[i + 2];
				if (a.DiffType == c.DiffType)
				{
					if (a.DiffType == SequenceEditType.OnlyInLeft && b.DiffType == SequenceEditType.OnlyInRight)
					{
						// b now follows c, so its position in left moves to the end of c's left
						// range, and c now follows a directly, so it takes a's right position.
						b.LeftIndex = c.LeftIndex + c.LeftLength;
						c.RightIndex = a.RightIndex;
						edits[i + 1] = c;
						edits[i + 2] = b;
                        changed++;
                    }
					else if (a.DiffType == SequenceEditType.OnlyInRight && b.DiffType == SequenceEditType.OnlyInLeft)
					{
						b.RightIndex = c.RightIndex + c.RightLength;
						c.LeftIndex = a.LeftIndex;
						edits[i + 1] = c;
						edits[i + 2] = b;
                        changed++;
                    }
				}
			}
			return changed;
		}

        // In some parts we want to unmatch lines of a matched block that aren't exactly equal
        private ArrList<LineEdit> MakeChangeFromMatch(LineEdit edit)
		{
			// find the first non successful match
			int count = -1;
			for (int i = 0; i < edit.LeftLength; ++i)
			{
				if (!IsLeftRightExactlyEqual(edit.LeftIndex + i, edit.RightIndex + i))
				{
					count = i;
					break;
				}
			}
			// If all of them are equal we don't find anything
			if (count == -1)
				return null;

            ArrList <LineEdit> list = new ArrList<LineEdit>(3, 1000 * 1000);

            // make match from start to non-equal
            if (count > 0)
            {
                LineEdit startMatch = new LineEdit();
                startMatch.DiffType = SequenceEditType.Match;
                startMatch.LeftIndex = edit.LeftIndex;
                startMatch.LeftLength = count;
                startMatch.RightIndex = edit.RightIndex;
                startMatch.RightLength = count;
                list.Add(startMatch);
            }

            // The first inner loop extends the unequal run and the second extends the equal run.
            // Each non-empty run is appended, and the loop ends when count reaches LeftLength. The
            // first unequal run is never empty, because count starts at an unequal pair.
            for (;;)
            {
                int begOfChanged = count;
                while (count < edit.LeftLength)
                {
                    if (IsLeftRightExactlyEqual(edit.LeftIndex + count, edit.RightIndex + count))
                        break;
                    count++;
                }

                if (count != begOfChanged)
                {
                    LineEdit changeMatch = new LineEdit();
                    changeMatch.DiffType = SequenceEditType.Changed;
                    changeMatch.DisplayType = SequenceEditType.Changed;
                    changeMatch.LeftIndex = edit.LeftIndex + begOfChanged;
                    changeMatch.LeftLength = count - begOfChanged;
                    changeMatch.RightIndex = edit.RightIndex + begOfChanged;
                    changeMatch.RightLength = count - begOfChanged;
                    list.Add(changeMatch);
                    begOfChanged = count;
                }

                while (count < edit.LeftLength)
                {
                    if (!IsLeftRightExactlyEqual(edit.LeftIndex + count, edit.RightIndex + count))
                        break;
                    count++;
                }

                if (count != begOfChanged)
                {
                    LineEdit matchMatch = new LineEdit();
                    matchMatch.DiffType = SequenceEditType.Match;
                    matchMatch.DisplayType = SequenceEditType.Match;
                    matchMatch.LeftIndex = edit.LeftIndex + begOfChanged;
                    matchMatch.LeftLength = count - begOfChanged;
                    matchMatch.RightIndex = edit.RightIndex + begOfChanged;
                    matchMatch.RightLength = count - begOfChanged;
                    list.Add(matchMatch);
                    begOfChanged = count;
                }

                if (count >= edit.LeftLength)
                    break;
            }

			// done
			return list;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsLeftRightExactlyEqual(int leftIndex, int rightIndex)
		{
			if (m_exactLeftHashes[leftIndex] != m_exactRightHashes[rightIndex])
				return false;

			return m_left[leftIndex].Equals(m_right[rightIndex]);
		}

		#region IStringListDiffer

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public override float IsLeftRightSimilar(int leftIndex, int rightIndex)
		{
			if (m_noWhiteSpaceLeftHashes[leftIndex] != m_noWhiteSpaceRightHashes[rightIndex])
				return 0.0f;
			return 1.0f;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public override float IsLeftEqualIgnoreWhitespace(int leftIndex1, int leftIndex2)
		{
			if (m_noWhiteSpaceLeftHashes[leftIndex1] != m_noWhiteSpaceLeftHashes[leftIndex2])
				return 0.0f;
			return 1.0f;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public override bool IsLeftExactlyEqual(int leftIndex1, int leftIndex2)
		{
			return m_exactLeftHashes[leftIndex1] == m_exactLeftHashes[leftIndex2];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public override float IsRightEqual(int rightIndex1, int rightIndex2)
		{
			if (m_noWhiteSpaceRightHashes[rightIndex1] != m_noWhiteSpaceRightHashes[rightIndex2])
				return 0.0f;
			return 1.0f;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public override bool IsRightExactlyEqual(int rightIndex1, int rightIndex2)
		{
			return m_exactRightHashes[rightIndex1] == m_exactRightHashes[rightIndex2];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public override bool IsLeftEmptyOrWhitespace(int index)
		{
			return m_noWhiteSpaceLeftHashes[index] == 0u;
		}

		public override bool IsRightEmptyOrWhitespace(int index)
		{
			return m_noWhiteSpaceRightHashes[index] == 0u;
		}

		#endregion

        // Makes a "difficulty" indicator for a particular patch
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private float GetBaseWeight(string str)
		{
			if (string.IsNullOrWhiteSpace(str))
				return 0.1f;
			
			// these are the hardest
			if (HasAlphaNumerical(str) == false)
				return 0.99f;

			// we add a little extra to longer words, this guarantees problems with very long same lines, and caters to finding
			// good LCS
			return 1.0f + MathUtils.Min(0.49f, str.Length * 0.000001f);
		}

        /// <summary>
        /// FindLCS calls LinesWeighTokensForLCS directly, passing integer max indices instead of
        /// percentages, so reaching this override throws; the return only satisfies the compiler.
        /// </summary>
        public override float WeighTokensForLCS(int leftIndex, int rightIndex, int length, int leftRelativeIndex, int rightRelativeIndex, float leftPercentIndex, float rightPercentIndex)
        {
            CoreException.Throw("unused! we call non-virtual LinesWeighTokensForLCS instead");
            return 0.0f;
        }

        // Weight for how important a patch is
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public float LinesWeighTokensForLCS(int leftIndex, int rightIndex, int length, int leftRelativeIndex, int rightRelativeIndex, int leftMaxIndex, int rightMaxIndex)
		{
			float weight = 0.0f;
			int max = leftIndex + length;
			for (int i=leftIndex;i< max;++i)
			{
				weight += m_leftWeights[i];

				// weigh exact matches higher
				if (m_noWhiteSpaceLeftHashes[i] != 0u && m_exactLeftHashes[i] == m_exactRightHashes[rightIndex + (i - leftIndex)])
					weight += MagicNumbers.kExactMatchLCSBonus;
			}

			// maigc numbers, strict order of long lines
			if (leftRelativeIndex == 0 && rightRelativeIndex == 0)
				weight += 0.10f;
			else if (leftIndex + length >= m_leftWeights.Length-1 && rightIndex + length >= m_noWhiteSpaceRightHashes.Length-1)
				weight += 0.10f;

			// weigh in distance hints last, then all exact matches would float to top even though it would require crossing
			if(m_linesLCSDistanceHintEnabled)
			{
				// we want to minimize distance between the "absolute" patch distance, but don't want it to be a dominant factor
				weight -= MathUtils.Min(0.49f, MathUtils.Abs(leftRelativeIndex - rightRelativeIndex) * MagicNumbers.kRelativeDistancePenaltyPerLine);
				
				// also measure percent distance from start
				float leftPercentIndex = (float)leftIndex / leftMaxIndex;
				float rightPercentIndex = (float)rightIndex / rightMaxIndex;

				weight -= MathUtils.Min(0.49f, MathUtils.Abs(leftPercentIndex - rightPercentIndex) * MagicNumbers.kMaxPercentageDistancePenalty);
			}

			return weight;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool HasAlphaNumerical(string str)
		{
			// let's find any "alpha numerical" character we can do much faster if we count as if it is alpha numerical, even loosely
			for (int i = 0; i < str.Length; ++i)
			{
				if (char.IsLetterOrDigit(str[i]))
					return true;
			}
			return false;
		}

		// allow more merge constellations if one of the edits that should be used are between same lines
		protected override float GetMergeThreshold(List<LineEdit> edits, int editIndex)
		{
			// Expand if line is more than one, or it's a splitted line
			LineEdit i1 = edits[editIndex];
			LineEdit i2 = edits[editIndex + 1];
			if (MathUtils.Max(MathUtils.Max(i1.LeftLength, i1.RightLength), MathUtils.Max(i2.LeftLength, i2.RightLength)) > 1)
				return MagicNumbers.kMergeLinesLCSThreshold;

			// add a rule for if merging two edits where the common edit is only a single line then the merge quadruple has a lower threshold

			// Calc how many differets in merge region
			int numDiff = 0;
			int numEqual = 0;

			// Check types (0 equal, 2 different, 1 start or end)
			if (editIndex - 1 < 0 // start (could be several, but ok...)		
				|| (edits[editIndex - 1].DiffType == SequenceEditType.Match || edits[editIndex - 1].DiffType == SequenceEditType.Locked)) // equal
				numEqual = 1;
			else if (edits[editIndex - 1].DiffType == SequenceEditType.Changed) // differ
				numDiff = 2;

			if (editIndex + 2 >= edits.Count // end (could be several, but ok...)
				|| (edits[editIndex + 2].DiffType == SequenceEditType.Match || edits[editIndex + 2].DiffType == SequenceEditType.Locked)) // equal
				numEqual += 1;
			else if (edits[editIndex + 2].DiffType == SequenceEditType.Changed) // differ
				numDiff += 2;

			// Two neighbours scoring at most 2 each keep the sum between 0 and 4, so the default
			// branch is not reached.
			switch (numDiff + numEqual)
			{
				case 0:
				case 1:
					return MagicNumbers.kMergeLinesLCSThreshold;
				case 2:
					return -0.83f;
				case 3:
					return -0.32999998f;
				case 4:
					return -1.915f;
				default:
					CoreException.Throw("Never get here");
					return 0.0f;
			}
		}

		/// <summary>
		/// Runs a SimilarDiffer on just the lines of the two OnlyIn edits and maps its result back
		/// to global indices. Returns null when cancelled or when nothing could be paired.
		/// </summary>
		protected override List<LineEdit> MergeChange(TimingBase timing, IDiffProgress progress, DiffRules similarDifferRules, LineEdit onlyInLeft, LineEdit onlyInRight, float threshold)
		{
			string[] left;
			int leftOffset = 0;

			// An edit covering a whole side reuses the full array; otherwise its lines are copied
			// into a slice. Either way leftOffset equals onlyInLeft.LeftIndex.
			if (onlyInLeft.LeftIndex == 0 && m_left.Length == onlyInLeft.LeftLength)
			{
				leftOffset = 0;
				left = m_left;
			}
			else
			{
				leftOffset = onlyInLeft.LeftIndex;
				left = new string[onlyInLeft.LeftLength];
				for (int i = 0; i < onlyInLeft.LeftLength; ++i)
				{
					left[i] = m_left[onlyInLeft.LeftIndex + i];
				}
			}

			string[] right;
			int rightOffset = 0;
			if (onlyInRight.RightIndex == 0 && onlyInRight.RightLength == m_right.Length)
			{
				rightOffset = 0;
				right = m_right;
			}
			else
			{
				rightOffset = onlyInRight.RightIndex;
				right = new string[onlyInRight.RightLength];
				for (int i = 0; i < onlyInRight.RightLength; ++i)
				{
					right[i] = m_right[onlyInRight.RightIndex + i];
				}
			}

			// If it's single line, and one of the lines is whitespace only, then just make it into miss/hit directly
			if (onlyInLeft.LeftLength == 1 && onlyInRight.RightLength == 1)
			{
				if (string.IsNullOrWhiteSpace(left[0]) || string.IsNullOrWhiteSpace(right[0]))
				{
					LineEdit whiteEdit = new LineEdit();
					whiteEdit.DiffType = SequenceEditType.Changed;
					whiteEdit.LeftIndex = onlyInLeft.LeftIndex;
					whiteEdit.LeftLength = 1;
					whiteEdit.RightIndex = onlyInRight.RightIndex;
					whiteEdit.RightLength = 1;
					return new List<LineEdit>()
					{
						whiteEdit
					};
				}
			}

			// go similar, and weigh down (threshold ) the similarity limit a bit so that we prefer OnlyIn over differ on only the last
			// line being similar if above that edge
			var result = new SimilarDiffer(DummyTiming.Instance, similarDifferRules, m_similarityCache, left, right,
						m_exactLeftHashes, leftOffset, m_exactRightHashes, rightOffset, threshold).Perform(DummyTiming.Instance, progress, PerformDiffFlags.None);

			if (progress != null && progress.IsCancelled)
				return null;

			// just cancel if only in left and only in right
			if (result.Count == 2 && result[0].DiffType == SequenceEditType.OnlyInLeft && result[1].DiffType == SequenceEditType.OnlyInRight)
			{
				return null;
			}

            List<LineEdit> output = new List<LineEdit>(result.Count);
			// translate to global offsets then
			foreach(SequenceEdit edit in result)
			{
				LineEdit newEdit = new LineEdit();
				// Match results become Changed so the merged region stays marked as changed, while
				// other types pass through unchanged.
				newEdit.DiffType = (edit.DiffType == SequenceEditType.Match) ? SequenceEditType.Changed : edit.DiffType;
				newEdit.LeftIndex = edit.LeftIndex + onlyInLeft.LeftIndex;
				newEdit.LeftLength = edit.LeftLength;
				newEdit.RightIndex = edit.RightIndex + onlyInRight.RightIndex;
				newEdit.RightLength = edit.RightLength;
				output.Add(newEdit);
			}
			return output;
		}

        #region Longest Common Subsequence - Optimized Hashing and Weigh 
        //---------------------- Longest Common Subsequence - Optimized Hashing and Weigh

        private void PrepareLCS(IDiffProgress progress)
		{
			var lookups = new Dictionary<uint, ArrList<int>>(m_lineMatchingRightHashes.Length);

            var quadLookups = new Dictionary<uint, ArrList<int>>(m_lineMatchingRightHashes.Length);

            for (int i = 0; i < m_lineMatchingRightHashes.Length; ++i)
			{
				uint index = m_lineMatchingRightHashes[i];

				if (lookups.TryGetValue(index, out var val) == false)
				{
					val = new ArrList<int>(4, 1000*1000);
					lookups[index] = val;
				}
				val.Add(i);

                // A four-line key at i covers lines i through i+3, so it exists only where three
                // more lines follow.
                if (i + 3 < m_lineMatchingRightHashes.Length)
                {
                    index = HashHelper.HashFour32(m_lineMatchingRightHashes[i], m_lineMatchingRightHashes[i+1], m_lineMatchingRightHashes[i+2], m_lineMatchingRightHashes[i+3]);
                    if (quadLookups.TryGetValue(index, out val) == false)
                    {
                        val = new ArrList<int>(4, 1000 * 1000);
                        quadLookups[index] = val;
                    }
                    val.Add(i);
                }
            }
            if (progress != null && progress.IsCancelled)
                return;

            m_lookupEntries = new LookupUInt32<int>(lookups.Count);
			// One slot per right index plus one count slot per distinct key fills the array
			// exactly.
			m_lookupData = new int[m_lineMatchingRightHashes.Length + lookups.Count];

			int of = 0;
			foreach(var kvp in lookups)
			{
				var val = kvp.Value;
				m_lookupEntries.Set(kvp.Key, of);
				m_lookupData[of++] = val.Count;
				val.CopyTo(m_lookupData, of);
				of += val.Count;
			}
            if (progress != null && progress.IsCancelled)
                return;

            m_quadLookupEntries = new LookupUInt32<int>(quadLookups.Count);
            // The four-line table holds at most Length-3 indices, so the same size bound always
            // suffices.
            m_quadLookupData = new int[m_lineMatchingRightHashes.Length + quadLookups.Count];

            of = 0;
            foreach (var kvp in quadLookups)
            {
                var val = kvp.Value;
                m_quadLookupEntries.Set(kvp.Key, of);
                m_quadLookupData[of++] = val.Count;
                val.CopyTo(m_quadLookupData, of);
                of += val.Count;
            }
            if (progress != null && progress.IsCancelled)
                return;

            // sums for speedier post-checks
            m_leftSums = new uint[m_lineMatchingLeftHashes.Length+1];
			uint sum = 0;
			for (int i = 0; i < m_lineMatchingLeftHashes.Length; ++i)
			{
				m_leftSums[i] = sum;
				sum += m_lineMatchingLeftHashes[i];
			}
			m_leftSums[m_lineMatchingLeftHashes.Length] = sum;


			m_rightSums = new uint[m_lineMatchingRightHashes.Length + 1];
			sum = 0;
			for (int i = 0; i < m_lineMatchingRightHashes.Length; ++i)
			{
				m_rightSums[i] = sum;
				sum += m_lineMatchingRightHashes[i];
			}
			m_rightSums[m_lineMatchingRightHashes.Length] = sum;

		}

		// Finding of the longest common subsequence
		public override int FindLCS(IDiffProgress progress, int leftMaxIndex, int rightMaxIndex,
									int leftIndex, int leftLength, int rightIndex, int rightLength,
									out int lcsLeftIndex, out int lcsRightIndex)
		{
            // Clamping to 1 keeps the percentage division in LinesWeighTokensForLCS from dividing
            // by zero.
            leftMaxIndex = (leftMaxIndex > 1) ? leftMaxIndex : 1;
            rightMaxIndex = (rightMaxIndex > 1) ? rightMaxIndex : 1;

			// Must be set before any weighting in this search, since LinesWeighTokensForLCS reads
			// the field.
			this.m_linesLCSDistanceHintEnabled = m_rules.LinesLCSDistanceHint;

			uint[] leftArr = m_lineMatchingLeftHashes;
			uint[] rightArr = m_lineMatchingRightHashes;
            LookupUInt32<int> lookups = m_quadLookupEntries;

			int bestLength = 0;
            int approxBestLength = 0;
			double bestWeigh = double.MinValue;

			lcsLeftIndex = -1;
			lcsRightIndex = -1;

			int idxStart = leftIndex;
			int idxEnd = leftIndex + leftLength;
			int rightIdxEnd = rightIndex + rightLength;
			for (int idxLeft = idxStart; idxLeft < idxEnd; ++idxLeft)
			{
				uint leftHash = leftArr[idxLeft];

                int offset;
                int[] curLookups;
                // Once the best run has at least kLCSMinLinesPerStarts lines, starts are looked up
                // by their four-line hash, which gives fewer candidates. Quad hash collisions
                // cannot produce false runs because each run is recounted below.
                if (bestLength >= MagicNumbers.kLCSMinLinesPerStarts && idxLeft + 4 < idxEnd)
                {
                    uint lookupHash = HashHelper.HashFour32(leftHash, leftArr[idxLeft+1], leftArr[idxLeft + 2], leftArr[idxLeft+3]);
                    
                    // No right position begins with these four lines, so this left start is
                    // skipped.
                    if(lookups.TryGetValue(lookupHash, out offset) == false)
                        continue;

                    curLookups = m_quadLookupData;
                }
                else
                {
                    if (m_lookupEntries.TryGetValue(leftHash, out offset) == false)
                        continue;

                    curLookups = m_lookupData;
                }

                // The count slot comes first, and offset is advanced to the first right index.
                int entryCount = curLookups[offset++];

				// Limit area in a "smart" way
				int localMinIdxRight = MathUtils.Max(idxLeft - 25000, rightIndex);
				int localMaxIdxRight = MathUtils.Min(idxLeft + 25000, rightIdxEnd - MathUtils.Max(0, approxBestLength-1));

				for (int entry = 0; entry < entryCount; ++entry)
				{
					int idxRight = curLookups[offset + entry];
					if (idxRight < localMinIdxRight)
						continue;
					// Right indices are stored in ascending order, so once one passes the maximum,
					// all the rest do too.
					if (idxRight > localMaxIdxRight)
						break;

				    // When the next bestLength lines on the two sides have different hash sums,
				    // this start cannot match that many lines and is skipped before the per-line
				    // comparison.
				    if (bestLength >= MagicNumbers.kMinHashSumTestCount && idxLeft + bestLength < idxEnd && idxRight + bestLength < rightIdxEnd)
				    {
				        uint leftSum = m_leftSums[idxLeft + bestLength] - m_leftSums[idxLeft];
				        uint rightSum = m_rightSums[idxRight + bestLength] - m_rightSums[idxRight];

				        if (leftSum != rightSum)
				            continue;
				    }

                    int locLen = 0;
					// The run is counted until the first hash mismatch or the end of either range.
					for (int i=0, ic = MathUtils.Min(idxEnd- idxLeft, rightIdxEnd - idxRight); i < ic; ++i)
					{
						if (leftArr[idxLeft + i] != rightArr[idxRight + i])
							break;
						locLen++;
					}

					// second speedy optimization
					if (locLen < approxBestLength)
						continue;


					double locWeigh = LinesWeighTokensForLCS(idxLeft, idxRight, locLen, idxLeft - leftIndex, idxRight - rightIndex, leftMaxIndex, rightMaxIndex);

					// Prefer shorter hits in case of ties of weight
					// use even stricter comparison, could be close to each other
					if (locWeigh - bestWeigh > 5.605193857299268e-45)
					{
						bestLength = locLen;
						bestWeigh = locWeigh;
						lcsLeftIndex = idxLeft;
						lcsRightIndex = idxRight;
						// A best weight of 10.2 gives int(10.1999 × 100 / 102) = 9, so later runs
						// shorter than 9 lines are skipped; the value is never below 1.
						approxBestLength = MathUtils.Max((int)((bestWeigh - 1e-4f) * (100.0f / 102.0f)), 1);
                    }
				}
			}

            return bestLength;
		}
        #endregion
    }
}
