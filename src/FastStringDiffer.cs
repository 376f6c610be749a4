/*
 * Computes a character-level diff of two strings by splitting them around longest common runs.
 * Perform starts with one Processing edit covering both strings. TrySplit replaces a Processing
 * edit in the list with a Match for its longest common run, plus before and after pieces; these
 * pieces stay Processing until one side is empty or no character is shared. BruteDictionaryLCS
 * finds each run using the position index that MakeDict builds once over the right string and
 * every split reuses. FasterFindStringLCS is a table-based alternative that keeps its buffer in a
 * static field between calls.
 */
using System;
using System.Collections.Generic;
using Lidgren.Core;

namespace DiffCore {
	public static class FastStringDiffer {
		public static List<StringEdit> Perform(ReadOnlySpan<char> left, ReadOnlySpan<char> right) {
			List<StringEdit> changes = new List<StringEdit>(8);

			StringEdit rootEdit = new StringEdit {
				DiffType = SequenceEditType.Processing,
				LeftIndex = 0,
				LeftLength = left.Length,

				RightIndex = 0,
				RightLength = right.Length
			};

			// Built once over the whole right string, so each lookup must discard positions
			// outside the current edit's right range.
			Dictionary<char, List<int>> d = MakeDict(right);

			TrySplit(d, left, right, rootEdit, changes, 0);

			bool dirty = true;
			// Pieces are inserted at i and i moves on, so a Processing piece landing at i is only
			// revisited on a later pass; passes repeat until one finds nothing to split.
			while (dirty) {
				dirty = false;
				for (int i = 0; i < changes.Count; ++i) {
					StringEdit e = changes[i];
					if (e.DiffType == SequenceEditType.Processing) {
						changes.RemoveAt(i);
						TrySplit(d, left, right, e, changes, i);
						dirty = true;
					}
				}
			}

			// DisplayType starts equal to the computed DiffType.
			foreach(StringEdit e in changes) {
				e.DisplayType = e.DiffType;
			}

			return changes;
		}

		private static void TrySplit(Dictionary<char, List<int>> dict, ReadOnlySpan<char> left, ReadOnlySpan<char> right, StringEdit edit, List<StringEdit> edits, int editIndex) {
			// ASSUMPTION!
			// No 0 length sequence will ever be processed. Length of 0 means we won't split, we'll just guess the direction of the change.
			if (edit.LeftLength == 0) {
				edit.DiffType = SequenceEditType.OnlyInRight;
				edits.Insert(editIndex, edit);
				return;
			}

			if (edit.RightLength == 0) {
				edit.DiffType = SequenceEditType.OnlyInLeft;
				edits.Insert(editIndex, edit);
				return;
			}

			int lcsLeftIndex = 0;
			int lcsRightIndex = 0;
			int lcsLength = 0;

			// Example: "abcXdef" against "abcYdef" gives Match "abc" (found before the equally
			// long "def") and a Processing remainder "Xdef"/"Ydef". That remainder then splits
			// into Match "def" and a Processing "X"/"Y", which finds no common character and ends
			// as Changed.
			lcsLength = BruteDictionaryLCS(dict, left, right, edit, out lcsLeftIndex, out lcsRightIndex);

			if (lcsLength == 0) {
				edit.DiffType = SequenceEditType.Changed;
				edits.Insert(editIndex, edit);
				return;
			}

			// the part after the common part
			int afterLeftLength = (edit.LeftIndex + edit.LeftLength) - (lcsLeftIndex + lcsLength);
			int afterRightLength = (edit.RightIndex + edit.RightLength) - (lcsRightIndex + lcsLength);
			// The after, common and before pieces are each inserted at editIndex, so they end up
			// ordered before, common, after. Setting DiffType after insertion still takes effect
			// because the list holds the same object.
			if (afterLeftLength > 0 || afterRightLength > 0) {
				StringEdit after = new StringEdit();
				after.LeftIndex = lcsLeftIndex + lcsLength;
				after.LeftLength = Math.Max(0, afterLeftLength);
				after.RightIndex = lcsRightIndex + lcsLength;
				after.RightLength = Math.Max(0, afterRightLength);

				if (after.LeftLength > 0 || after.RightLength > 0) {
					edits.Insert(editIndex, after);
				}

				if (after.LeftLength < 1) {
					after.DiffType = SequenceEditType.OnlyInRight;
				} else if (after.RightLength < 1) {
					after.DiffType = SequenceEditType.OnlyInLeft;
				} else {
					after.DiffType = SequenceEditType.Processing;
				}
			}

			// Common part
			StringEdit common = new StringEdit();
			common.DiffType = SequenceEditType.Match;
			common.LeftIndex = lcsLeftIndex;
			common.LeftLength = lcsLength;
			common.RightIndex = lcsRightIndex;
			common.RightLength = lcsLength;

			edits.Insert(editIndex, common);

			// the part before the common part
			if (lcsLeftIndex > edit.LeftIndex || lcsRightIndex > edit.RightIndex) {
				StringEdit before = new StringEdit();
				before.LeftIndex = edit.LeftIndex;
				before.LeftLength = lcsLeftIndex - edit.LeftIndex;
				before.RightIndex = edit.RightIndex;
				before.RightLength = lcsRightIndex - edit.RightIndex;

				if (before.LeftLength > 0 || before.RightLength > 0) {
					edits.Insert(editIndex, before);
				}

				if (before.LeftLength < 1) {
					before.DiffType = SequenceEditType.OnlyInRight;
					return;
				}

				if (before.RightLength < 1) {
					before.DiffType = SequenceEditType.OnlyInLeft;
					return;
				}

				before.DiffType = SequenceEditType.Processing;
			}
		}

		static int[] m_tmp;
		public static int FasterFindStringLCS(ReadOnlySpan<char> left, ReadOnlySpan<char> right, SequenceEdit edit, out int lcsLeftIndex, out int lcsRightIndex) {
			lcsLeftIndex = 0;
			lcsRightIndex = 0;

			// Row t, column q of the table is stored at t * RightLength + q and holds the length
			// of the common run ending at left[t] and right[q].
			int arraysize = edit.LeftLength * edit.RightLength;
			if (m_tmp == null || m_tmp.Length < arraysize) {
				m_tmp = new int[arraysize];
			}

			int best = 0;
			// With rows RightLength wide, subtracting RightLength + 1 reaches the diagonal cell
			// for (t - 1, q - 1).
			int Q = edit.RightLength + 1;
			int qMax = 0;
			int tMax = 0;

			// first comparison row-only	
			for (int q = 0; q < edit.RightLength; ++q) {
				if (left[edit.LeftIndex] != right[edit.RightIndex + q]) {
					m_tmp[q] = 0;
				} else {
					qMax = q;
					m_tmp[q] = 1;
					best = 1;
				}
			}

			// first comparison column-only
			int p = edit.RightLength;
			for (int t = 1; t < edit.LeftLength; ++t) {
				if (left[edit.LeftIndex + t] != right[edit.RightIndex]) {
					m_tmp[p] = 0;
				} else {
					if (best < 1) {
						best = 1;
						qMax = 0;
						tMax = t;
					}

					m_tmp[p] = 1;
				}
				p++;

				// the rest of the comparisons
				for (int q = 1; q < edit.RightLength; ++q) {
					if (left[edit.LeftIndex + t] != right[edit.RightIndex + q]) {
						m_tmp[p] = 0;
					} else {
						// z extends the run from the diagonal; subtracting z - 1 from t and q
						// turns the run's end into its start.
						int z = m_tmp[p - Q] + 1;
						if (z > best) {
							qMax = q - z + 1;
							best = z;
							tMax = t - z + 1;
						}

						m_tmp[p] = z;
					}
					p++;
				}
			}

			if (best == 0) {
				lcsLeftIndex = 0;
				lcsRightIndex = 0;
				return 0;
			}

			lcsLeftIndex = tMax + edit.LeftIndex;
			lcsRightIndex = qMax + edit.RightIndex;
			return best;
		}

		// Fast
		public static Dictionary<char, List<int>> MakeDict(ReadOnlySpan<char> str) {
			// Positions are added in increasing order, so each list is sorted ascending.
			Dictionary<char, List<int>> dict = new Dictionary<char, List<int>>(str.Length);
			for (int i = 0; i < str.Length; ++i) {
				char c = str[i];
				List<int> l;
				if (!dict.TryGetValue(c, out l)) {
					l = new List<int>();
					dict[c] = l;
				}
				l.Add(i);
			}
			return dict;
		}

		public static int BruteDictionaryLCS(Dictionary<char, List<int>> rightDict, ReadOnlySpan<char> left, ReadOnlySpan<char> right, SequenceEdit edit, out int lcsLeftIndex, out int lcsRightIndex) {
			lcsLeftIndex = 0;
			lcsRightIndex = 0;

			int bestMatchLength = 0;

			for (int i = 0; i < edit.LeftLength; ++i) {
				int actualLeftIndex = edit.LeftIndex+i;
				char ch = left[actualLeftIndex];
				List<int> l;
				if (rightDict.TryGetValue(ch, out l)) {
					foreach (int val in l) {
						// Index entries outside the edit's right range belong to other pieces and
						// are skipped.
						if (val >= edit.RightIndex && val < edit.RightIndex + edit.RightLength) {
							int matchLength = 1;
							while (i + matchLength < edit.LeftLength && val + matchLength - edit.RightIndex < edit.RightLength && left[actualLeftIndex + matchLength] == right[val + matchLength]) {
								++matchLength;
							}

							// Only a strictly longer run replaces the best, so on ties the first
							// run found is kept: lowest left start, then lowest right start.
							if (matchLength > bestMatchLength) {
								bestMatchLength = matchLength;
								lcsLeftIndex = actualLeftIndex;
								lcsRightIndex = val;
							}
						}
					}
				}
			}

			return bestMatchLength;
		}
	}
}
