/*
 * Computes an ordered list of edits (Match, OnlyInLeft, OnlyInRight) that turns the left array
 * into the right one. Perform starts from the caller's edits, or from one edit spanning both
 * arrays, and repeatedly hands each edit marked Processing to InternalProcess. InternalProcess
 * uses FindLCS to pick the best-weighted run of similar elements and leaves the parts before and
 * after it for later rounds. That work runs either serially in place or through ParallelProcess,
 * which runs tasks limited by a SlotAllocator and sorts their output. Optional passes chosen by
 * the rules' features then tidy the list, and subclasses supply element similarity and
 * MergeChange.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Lidgren.Core;

namespace DiffCore
{
    /// <summary>
    /// ST must be a SequenceEdit with a parameterless constructor because the differ creates edits
    /// itself. The edit lists handled here are expected to tile both arrays in order: each edit's
    /// LeftIndex and RightIndex follow from the previous edit's index plus length, which the merge,
    /// fixup and slide helpers rely on.
    /// </summary>
    public abstract class SequenceDiffer<T, ST> where ST : SequenceEdit, new()
    {
        public DiffRules Rules => m_rules;

        protected T[] m_left;
        protected T[] m_right;
        protected DiffRules m_rules;
        /// <summary>
        /// Bounds how many InternalProcess tasks ParallelProcess runs at once; each task holds one
        /// slot until it ends.
        /// </summary>
        internal SlotAllocator m_threadingManager;

        /// <summary>
        /// Minimum IsLeftRightSimilar score for two elements to count as matching, both in the
        /// one-by-one case and while extending runs in FindLCS.
        /// </summary>
        protected float m_lcsEqualityThreshold = 0.34f;
        /// <summary>
        /// Cap on the left-length times right-length start pairs FindLCS tries;
        /// m_lcsMaxComparisonsSqrt is its square root (5000 squared is 25,000,000) and is used when
        /// both sides must be cut.
        /// </summary>
        protected int m_lcsMaxComparisons = 25_000_000;
        protected int m_lcsMaxComparisonsSqrt = 5000;

        /// <summary>
        /// Sum of the element counts of edits that are no longer Processing, used for progress in
        /// ParallelProcess. Worker tasks add to it while holding the lock on the finished list.
        /// </summary>
        private int m_finishedAmount = 0;
        /// <summary>
        /// Delegate created once in the constructor so each Sort call reuses it instead of
        /// converting the method group again.
        /// </summary>
        private readonly Comparison<ST> m_comparison;

        public SequenceDiffer(TimingBase timing, DiffRules rules, T[] left, T[] right)
        {
            m_left = left;
            m_right = right;
            m_rules = rules;

            int count = Environment.ProcessorCount;
            // Every processor is used when there are fewer than four; otherwise one fewer than the
            // processor count, capped at 64 because SlotAllocator keeps slots in one 64-bit mask.
            // For example 2 processors give 2 slots, 8 give 7 and 128 give 64.
            m_threadingManager = new SlotAllocator(count < 4 ? count : Math.Min(64, count - 1));

            m_comparison = CompareEdit;
        }

        /// <summary>
        /// Similarity scores between two elements; callers compare them against
        /// m_lcsEqualityThreshold, or against 0.25 in CanSlideEdit, so higher means more alike.
        /// </summary>
        public abstract float IsLeftRightSimilar(int leftIndex, int rightIndex);
        public abstract float IsLeftEqualIgnoreWhitespace(int leftIndex1, int leftIndex2);

        public abstract float IsRightEqual(int rightIndex1, int rightIndex2);

        public abstract bool IsLeftExactlyEqual(int leftIndex1, int leftIndex2);
        public abstract bool IsRightExactlyEqual(int rightIndex1, int rightIndex2);

        /// <summary>
        /// Given an adjacent OnlyInLeft and OnlyInRight pair, returns the edits that replace both,
        /// or null to leave the pair as it is. The rules passed in have CreateChanged and
        /// ChangedStrictSimilar cleared.
        /// </summary>
        protected abstract List<ST> MergeChange(
            TimingBase timing,
            IDiffProgress progress,
            DiffRules similarDifferRules,
            ST onlyInLeft,
            ST onlyInRight,
            float threshold);

        /// <summary>
        /// When initialEdits is given, the serial path edits that list in place; the threaded path
        /// builds and returns a different list.
        /// </summary>
        public virtual List<ST> Perform(TimingBase timing, IDiffProgress progress, PerformDiffFlags performFlags, List<ST> initialEdits = null)
        {
            bool useThread = (performFlags & PerformDiffFlags.UseThreading) == PerformDiffFlags.UseThreading;
            bool useProgress = (performFlags & PerformDiffFlags.TrackProgress) == PerformDiffFlags.TrackProgress;
            // After these two steps progress is non-null exactly when tracking is on, so later
            // code only tests progress against null.
            if (progress == null)
                useProgress = false;
            if (useProgress == false)
                progress = null;

            List<ST> edits = initialEdits;
            if (edits == null)
            {
                edits = new List<ST>(32);

                // With no initial edits, one seed edit covers all of both arrays; its DiffType is
                // whatever SequenceEdit's constructor sets, and the loops below only split edits
                // marked Processing.
                ST firstEdit = new ST();
                firstEdit.LeftLength = m_left.Length;
                firstEdit.RightLength = m_right.Length;
                edits.Add(firstEdit);
            }

            // Progress counts elements on both sides that have left Processing edits. For example,
            // left 10 and right 6 give initial 16; once Process has resolved 8 of them, remaining
            // is 8 and the bar shows 50.
            int initial = m_left.Length + m_right.Length;
            int remaining = initial;

            if (useProgress)
                progress.SetProgress(0, "Performing diff...");

            if (!useThread)
            {
                bool found = false;
                do
                {
                    if (useProgress)
                    {
                        progress.SetProgress((int)((1.0f - (float)remaining / initial) * 100), "Performing diff...");
                        // Cancelling inside the serial loop returns the partly processed list,
                        // still holding Processing edits.
                        if (progress.IsCancelled)
                            return edits;
                    }

                    found = false;
                    // Takes the first Processing edit, removes it and lets Process insert its
                    // pieces at the same position, so the list stays in sequence order. The scan
                    // restarts from the start after every change because indices have shifted; the
                    // do loop ends once a full scan finds no Processing edit.
                    for (int p = 0; p < edits.Count; p++)
                    {
                        ST edit = edits[p];
                        if (edits[p].DiffType == SequenceEditType.Processing)
                        {
                            edits.RemoveAt(p);
                            remaining -= Process(progress, edits, edit, p);
                            found = true;
                            break;
                        }
                    }
                } while (found);
            }
            else
            {
                edits = ParallelProcess(timing, edits, progress);
            }

            // Any cancellation seen after processing yields null instead of a list.
            if ((progress != null) && (progress.IsCancelled))
                return null;

            // Fix incorrect zero length indices
            FixupZeroLengthIndices(edits);

            // Each optional pass below returns how many changes it made; only when it made some is
            // MergeConsecutive run to join adjacent same-type edits that the pass left side by
            // side.
            DifferFeatures features = m_rules.Features;

            if ((features & DifferFeatures.RemoveEmptyEdits) == DifferFeatures.RemoveEmptyEdits)
                if (RemoveEmptyEdits(edits) > 0)
                    MergeConsecutive(edits);

            if ((features & DifferFeatures.RemoveStupidBlankLines) == DifferFeatures.RemoveStupidBlankLines)
                if (RemoveStupidBlankLines(edits) > 0)
                    MergeConsecutive(edits);

            if ((features & DifferFeatures.CreateChanged) == DifferFeatures.CreateChanged)
                if (CreateChanged(timing, progress, edits, true) > 0)
                    MergeConsecutive(edits);

            // Run again because the passes above can leave zero-length edits whose index no longer
            // matches their position.
            FixupZeroLengthIndices(edits);

            return edits;
        }

        /// <summary>
        /// Threshold handed to MergeChange when CreateChanged is called with fixedMergeThreshold
        /// false; Perform passes true, so there the constant is used directly. Subclasses can vary
        /// it per edit index.
        /// </summary>
        protected virtual float GetMergeThreshold(List<ST> edits, int editIndex)
        {
            return MagicNumbers.kMergeLinesLCSThreshold;
        }

        [Conditional("DEBUG")]
        protected void VerifyEditsIntegrity(List<ST> edits)
        {
            if (edits.Count < 1)
                return;

            int expectedNextLeft = edits[0].LeftIndex;
            int expectedNextRight = edits[0].RightIndex;

            foreach (ST edit in edits)
            {
                expectedNextLeft += edit.LeftLength;
                expectedNextRight += edit.RightLength;
            }
        }

        /// <summary>
        /// Checks whether the OnlyInLeft or OnlyInRight edit at index can move by steps elements
        /// into the Match next to it: negative steps move it toward the previous Match, positive
        /// steps toward the next. The neighbour must be a Match at least as long as the move on the
        /// edit's side, and each pair of elements that would trade places must score above 0.25.
        /// </summary>
        protected bool CanSlideEdit(List<ST> edits, int index, int steps)
        {
            if (steps == 0)
                return true;

            if (index < 0 || index >= edits.Count)
                return false;

            SequenceEditType type = edits[index].DiffType;
            if (type != SequenceEditType.OnlyInLeft && type != SequenceEditType.OnlyInRight)
                return false;

            if (steps < 0)
            {
                if (index <= 0)
                    return false;

                if (edits[index - 1].DiffType != SequenceEditType.Match)
                    return false;

                if ((type == SequenceEditType.OnlyInLeft ? edits[index - 1].LeftLength : edits[index - 1].RightLength) < -steps)
                    return false;

                // The backward case compares the edit's last elements with the match's last
                // elements. Example: OnlyInLeft at left 10 length 3 after a match ending at 10,
                // steps -2: compares 12 with 9, then 11 with 8.
                for (int i = -1; i >= steps; i--)
                {
                    switch (type)
                    {
                        case SequenceEditType.OnlyInLeft:
                            if (IsLeftEqualIgnoreWhitespace(edits[index].LeftIndex + edits[index].LeftLength + i, edits[index - 1].LeftIndex + edits[index - 1].LeftLength + i) <= 0.25f)
                                return false;
                            break;
                        case SequenceEditType.OnlyInRight:
                            if (IsRightEqual(edits[index].RightIndex + edits[index].RightLength + i, edits[index - 1].RightIndex + edits[index - 1].RightLength + i) <= 0.25f)
                                return false;
                            break;
                        default:
                            return false;
                    }
                }
            }
            else
            {
                if (index >= edits.Count - 1)
                    return false;

                if (edits[index + 1].DiffType != SequenceEditType.Match)
                    return false;

                if ((type == SequenceEditType.OnlyInLeft ? edits[index + 1].LeftLength : edits[index + 1].RightLength) < steps)
                    return false;

                // The forward case compares the edit's first elements with the following match's
                // first elements. Example: OnlyInLeft at left 10 length 3 before a match at 13,
                // steps 2: compares 10 with 13, then 11 with 14.
                for (int i = 1; i <= steps; i++)
                {
                    switch (edits[index].DiffType)
                    {
                        case SequenceEditType.OnlyInLeft:
                            if (IsLeftEqualIgnoreWhitespace(edits[index].LeftIndex + i - 1, edits[index + 1].LeftIndex + i - 1) <= 0.25f)
                                return false;
                            break;
                        case SequenceEditType.OnlyInRight:
                            if (IsRightEqual(edits[index].RightIndex + i - 1, edits[index + 1].RightIndex + i - 1) <= 0.25f)
                                return false;
                            break;
                        default:
                            return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Moves the edit at index one element later, giving the first element of the following
        /// Match to the place the edit vacates. The following edit must be a Match with at least
        /// one element, as CanSlideEdit(edits, index, 1) checks. insertedEdit is true when a new
        /// one-element Match was inserted before the edit, which moves the slid edit to index + 1.
        /// </summary>
        protected void SlideEditDown(List<ST> edits, int index, out bool insertedEdit)
        {
            // Expand match, shrink OnlyInLeft/Right, add new edit before OnlyInLeft/Right    

            if (index > 0 && edits[index - 1].DiffType == SequenceEditType.Match)
            {
                // Expand match before
                edits[index - 1].LeftLength++;
                edits[index - 1].RightLength++;

                // Shrink OnlyInLeft/Right
                edits[index].LeftIndex++;
                // Both indices move because on its empty side the edit is just a position, and
                // that position too moves past the element that is now matched.
                edits[index].RightIndex++;

                // Shrink match after
                edits[index + 1].RightIndex++;
                edits[index + 1].RightLength--;
                edits[index + 1].LeftIndex++;
                edits[index + 1].LeftLength--;

                insertedEdit = false;
            }
            else
            {
                // Shrink OnlyInLeft/Right
                edits[index].LeftIndex++;
                edits[index].RightIndex++;

                // Shrink match after
                edits[index + 1].RightIndex++;
                edits[index + 1].RightLength--;
                edits[index + 1].LeftIndex++;
                edits[index + 1].LeftLength--;

                // No Match precedes the edit, so the vacated element becomes a new one-element
                // Match just before it. Example: an OnlyInLeft at left 5, right 2 moves to 6, 3
                // and the new Match covers left 5, right 2.
                ST newEdit = new ST();
                newEdit.DiffType = SequenceEditType.Match;
                newEdit.LeftIndex = edits[index].LeftIndex - 1;
                newEdit.RightIndex = edits[index].RightIndex - 1;
                newEdit.LeftLength = 1;
                newEdit.RightLength = 1;

                edits.Insert(index, newEdit);

                insertedEdit = true;
            }
        }

        /// <summary>
        /// Mirror of SlideEditDown: moves the edit one element earlier, taking the last element of
        /// the previous edit, which must be a Match with at least one element, as CanSlideEdit with
        /// negative steps checks. The next Match grows by one at its front, or, when the next edit
        /// is not a Match, a new one-element Match is inserted right after the edit.
        /// </summary>
        protected void SlideEditUp(List<ST> edits, int index)
        {
            if (index < edits.Count - 1 && edits[index + 1].DiffType == SequenceEditType.Match)
            {
                edits[index - 1].LeftLength--;
                edits[index - 1].RightLength--;

                edits[index].LeftIndex--;
                edits[index].RightIndex--;

                // Expand next match
                edits[index + 1].RightIndex--;
                edits[index + 1].RightLength++;
                edits[index + 1].LeftIndex--;
                edits[index + 1].LeftLength++;
            }
            else
            {
                edits[index - 1].LeftLength--;
                edits[index - 1].RightLength--;

                edits[index].LeftIndex--;
                edits[index].RightIndex--;

                ST newEdit = new ST();
                newEdit.DiffType = SequenceEditType.Match;
                // The new Match covers the position just past the edit's own span on both sides.
                newEdit.LeftIndex = edits[index].LeftIndex + edits[index].LeftLength;
                newEdit.RightIndex = edits[index].RightIndex + edits[index].RightLength;
                newEdit.LeftLength = 1;
                newEdit.RightLength = 1;

                edits.Insert(index + 1, newEdit);
            }
        }

        /// <summary>
        /// Looks for five consecutive edits: an OnlyInLeft/OnlyInRight pair, a one-element Match on
        /// a blank or whitespace left element, and another such pair, each pair covering at least 6
        /// elements. Each hit is replaced by one OnlyInLeft holding all five edits' left elements
        /// and one OnlyInRight holding all their right elements, so the blank Match disappears. The
        /// scan restarts after each replacement; the return value is the number of replacements.
        /// </summary>
        private int RemoveStupidBlankLines(List<ST> edits)
        {
            int count = 0;

            while (true)
            {
                bool swapped = false;
                // i + 4 must be a valid index, so with fewer than five edits nothing is scanned.
                int indexMax = edits.Count - 4;
                for (int i = 0; i < indexMax; i++)
                {
                    // A stupid blank line looks like: |..|..|  |..|..|  |..|..|
                    // That is, a match of 1 line in the middle, with preceding and following
                    // edits that are either OnlyInLeft/OnlyInRight
                    // By swapping the OnlyInRight to an OnlyInLeft and extending the blank line
                    // the entire block can be moved down or up by a manual merge to avoid the
                    // weird matching

                    // If we make the swap for stupid blank lines small (total of 6 or more lines changed
                    // in the edit block) then we don't create many incorrect results with innocent
                    // blank lines

                    ST a = edits[i + 2];
                    if (a.DiffType == SequenceEditType.Match && a.LeftLength == 1 && IsLeftEmptyOrWhitespace(a.LeftIndex))
                    {
                        ST b0 = edits[i];
                        ST b = edits[i + 1];
                        if (b0.LeftLength + b0.RightLength + b.LeftLength + b.RightLength >= 6)
                        {
                            if ((b0.DiffType == SequenceEditType.OnlyInLeft && b.DiffType == SequenceEditType.OnlyInRight) ||
                                (b0.DiffType == SequenceEditType.OnlyInRight && b.DiffType == SequenceEditType.OnlyInLeft))
                            {
                                ST c0 = edits[i + 3];
                                ST c = edits[i + 4];
                                if (c0.LeftLength + c0.RightLength + c.LeftLength + c.RightLength >= 6)
                                {
                                    if ((c0.DiffType == SequenceEditType.OnlyInLeft && c.DiffType == SequenceEditType.OnlyInRight) ||
                                        (c0.DiffType == SequenceEditType.OnlyInRight && c.DiffType == SequenceEditType.OnlyInLeft))
                                    {
                                        // Swap the edits
                                        ST edit = new ST();
                                        edit.DiffType = SequenceEditType.OnlyInLeft;
                                        edit.LeftIndex = b0.LeftIndex;
                                        // Example: b0 OnlyInLeft 3, b OnlyInRight 4, blank match 1
                                        // and 1, c0 OnlyInLeft 2, c OnlyInRight 5 give left length
                                        // 3 + 0 + 1 + 2 + 0 = 6 and right length 0 + 4 + 1 + 0 + 5
                                        // = 10.
                                        edit.LeftLength = b0.LeftLength + b.LeftLength + a.LeftLength + c0.LeftLength + c.LeftLength;
                                        edit.RightIndex = b0.RightIndex;
                                        edit.RightLength = 0;

                                        ST editEx = new ST();
                                        editEx.DiffType = SequenceEditType.OnlyInRight;
                                        editEx.LeftIndex = b0.LeftIndex;
                                        editEx.LeftLength = 0;
                                        editEx.RightIndex = b0.RightIndex;
                                        editEx.RightLength = b0.RightLength + b.RightLength + a.RightLength + c0.RightLength + c.RightLength;

                                        // Both inserts go to i, so the OnlyInLeft, inserted last,
                                        // ends up before the OnlyInRight.
                                        edits.RemoveRange(i, 5);
                                        edits.Insert(i, editEx);
                                        edits.Insert(i, edit);

                                        count++;
                                        swapped = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                if (!swapped)
                    break;
            }

            return count;
        }

        public virtual bool IsLeftEmptyOrWhitespace(int index)
        {
            CoreException.Throw("Not implemented");
            return false;
        }

        public virtual bool IsRightEmptyOrWhitespace(int index)
        {
            CoreException.Throw("Not implemented");
            return false;
        }

        /// <summary>
        /// Offers every adjacent OnlyInLeft/OnlyInRight pair to MergeChange, left part first
        /// whatever their order in the list. A non-null result replaces the pair and the scan
        /// restarts from the start, so a pair that was declined is offered again on each later
        /// pass. Returns the number of replacements, or 0 when cancelled, even if some were made.
        /// </summary>
        protected int CreateChanged(TimingBase timing, IDiffProgress progress, List<ST> edits, bool fixedMergeThreshold)
        {
            int count = 0;

            // We don't want to recursively apply similar rules
            DiffRules similarDifferRules = new DiffRules();
            m_rules.CopyTo(similarDifferRules);
            // The copy is changed rather than m_rules, so this differ's own features stay as they
            // were.
            similarDifferRules.Features &= ~(DifferFeatures.CreateChanged | DifferFeatures.ChangedStrictSimilar);

            while (true)
            {
                bool changed = false;
                for (int i0 = 1; i0 < edits.Count; i0++)
                {
                    if ((progress != null) && (progress.IsCancelled))
                        return 0;

                    ST edit1 = edits[i0];
                    ST edit0 = edits[i0 - 1];

                    if ((edit0.DiffType == SequenceEditType.OnlyInLeft && edit1.DiffType == SequenceEditType.OnlyInRight) ||
                        (edit0.DiffType == SequenceEditType.OnlyInRight && edit1.DiffType == SequenceEditType.OnlyInLeft))
                    {
                        // MergeChange always receives the OnlyInLeft edit as onlyInLeft, so the
                        // pair is swapped when the right-only one comes first.
                        if (edit0.DiffType == SequenceEditType.OnlyInRight)
                        {
                            ST tempEdit = edit0;
                            edit0 = edit1;
                            edit1 = tempEdit;
                        }

                        float threshold = fixedMergeThreshold ? MagicNumbers.kMergeLinesLCSThreshold : GetMergeThreshold(edits, i0 - 1);
                        IList<ST> replacementEdits = MergeChange(timing, progress, similarDifferRules, edit0, edit1, threshold);

                        // Bubble out results
                        if (replacementEdits == null)
                            continue;

                        edits.RemoveAt(i0 - 1);
                        edits.RemoveAt(i0 - 1);

                        // Inserting from the last replacement back at the same index leaves them
                        // in the order MergeChange returned.
                        for (int i = replacementEdits.Count - 1; i >= 0; i--)
                            edits.Insert(i0 - 1, replacementEdits[i]);

                        count++;
                        changed = true;
                        break;
                    }
                }

                if (!changed)
                    break;
            }

            return count;
        }

        /// <summary>
        /// Removes edits that cover nothing on either side, except Locked ones; i is stepped back
        /// so the edit that slid into slot i is checked too.
        /// </summary>
        public static int RemoveEmptyEdits(List<ST> edits)
        {
            int count = 0;

            for (int i = 0; i < edits.Count; i++)
            {
                ST edit = edits[i];
                if ((edit.DiffType != SequenceEditType.Locked) && (edit.LeftLength == 0 && edit.RightLength == 0))
                {
                    edits.RemoveAt(i);
                    i--;
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Walks the edits keeping running left and right positions, summed from 0 over non-Locked
        /// edits only. An edit empty on one side gets that side's index set to the running
        /// position, so it sits where it occurs in the sequence. Example: a Match at 0 with length
        /// 3 on each side, then an OnlyInRight with left length 0, gives the OnlyInRight LeftIndex
        /// 3. Locked edits are neither changed nor counted.
        /// </summary>
        public static void FixupZeroLengthIndices(List<ST> edits)
        {
            int left = 0;
            int right = 0;
            for (int i = 0; i < edits.Count; i++)
            {
                ST edit = edits[i];
                if (edit.DiffType != SequenceEditType.Locked)
                {
                    if (edit.LeftLength == 0)
                        edit.LeftIndex = left;
                    if (edit.RightLength == 0)
                        edit.RightIndex = right;
                    left += edit.LeftLength;
                    right += edit.RightLength;
                }
            }
        }

        public static void RemoveLockedEdits(List<ST> edits)
        {
            for (int i = 0; i < edits.Count; i++)
            {
                // Removing with i-- revisits the slot the next edit moved into.
                if (edits[i].DiffType == SequenceEditType.Locked)
                    edits.RemoveAt(i--);
            }
        }

        /// <summary>
        /// Joins an edit into the previous one when both have the same DiffType and it starts
        /// exactly where the previous one ends on both sides. Example: Matches at 0 and 2, each of
        /// length 2 on both sides, become one Match at 0 with length 4. After each join the scan
        /// starts over, until a scan finds nothing to join.
        /// </summary>
        public static void MergeConsecutive(List<ST> edits)
        {
            while (true)
            {
                bool merged = false;
                for (int i = 1; i < edits.Count; i++)
                {
                    if (edits[i].DiffType == edits[i - 1].DiffType &&
                        edits[i].LeftIndex == edits[i - 1].LeftIndex + edits[i - 1].LeftLength &&
                        edits[i].RightIndex == edits[i - 1].RightIndex + edits[i - 1].RightLength)
                    {
                        edits[i - 1].LeftLength += edits[i].LeftLength;
                        edits[i - 1].RightLength += edits[i].RightLength;
                        edits.RemoveAt(i);

                        merged = true;
                        break;
                    }
                }

                if (!merged)
                    break;
            }
        }

        /// <summary>
        /// Coordinates the threaded path: Processing edits wait on a stack and finished edits
        /// collect in a list. This loop, on the calling thread, pops one edit at a time and starts
        /// a task for it once a slot is free; tasks push any Processing pieces back onto the stack
        /// and add the rest to the finished list. The finished edits arrive in any order, so they
        /// are sorted at the end.
        /// </summary>
        private List<ST> ParallelProcess(TimingBase timing, List<ST> initialEdits, IDiffProgress progress)
        {
            // processing is a bag (different order of read and write)
            Stack<ST> processing = new Stack<ST>(16);

            List<ST> finished = new List<ST>(32);

            int maxWork = 0;
            m_finishedAmount = 0;

            foreach (ST edit in initialEdits)
            {
                if (edit.DiffType == SequenceEditType.Processing)
                {
                    processing.Push(edit);
                    // maxWork is the element total of the Processing edits and is the denominator
                    // of the progress percentage.
                    maxWork += edit.LeftLength + edit.RightLength;
                }
                else
                {
                    finished.Add(edit);
                    m_finishedAmount += edit.LeftLength + edit.RightLength;
                }
            }

            if (progress != null)
            {
                progress.SetProgress((int)(((float)m_finishedAmount / maxWork) * 100), "Performing diff...");
                // Cancelled before any work: the input list is returned unchanged.
                if (progress.IsCancelled)
                    return initialEdits;
            }

            int lastFinishedAmount = 0;
            double lastTime = 0.0;
            while (true)
            {
                ST unprocessed;
                // An empty stack alone is not the end, because a running task may still push new
                // Processing pieces, so the loop also waits until every slot is free.
                lock (processing)
                {
                    if (processing.Count <= 0 && m_threadingManager.IsAllFree) // only if all finished
                        break;

                    // ST is a class, so default(ST) is null and marks that nothing was popped this
                    // round.
                    unprocessed = processing.Count <= 0 ? default(ST) : processing.Pop();
                }

                if (progress != null)
                {
                    if (progress.IsCancelled)
                        break;
                }

                // Acquire can wait until a slot becomes free
                if (unprocessed != null)
                {
                    // The slot number goes to the task, which releases it in its finally block.
                    int job = m_threadingManager.Acquire();
                    ConcurrentInternalParallelProcess(progress, job, unprocessed, processing, finished);
                }
                else
                {
                    // This is for responsiveness if edits are added to the processing "bag"
                    Thread.Sleep(0);
                    if (progress != null)
                    {
                        if (m_finishedAmount != lastFinishedAmount)
                        {
                            if (progress.IsCancelled)
                                break;

                            lastFinishedAmount = m_finishedAmount;
                            // Progress is redrawn only when the finished amount has changed, and
                            // at most about once every 0.1 seconds of wall time.
                            double now = TimeService.Wall;
                            if (now > lastTime)
                            {
                                progress.SetProgress((int)(((float)m_finishedAmount / maxWork) * 100), "Performing diff...");
                                lastTime = now + 0.1;
                            }
                        }
                    }
                }
            }

            // Ordered by left index, then right index, then Locked first; see CompareEdit.
            finished.Sort(m_comparison);

            return finished;
        }

        /// <summary>
        /// Example: an edit at left 4, right 7 sorts after one at left 4, right 5; two edits with
        /// the same left and right index sort with a Locked one first, and otherwise compare equal.
        /// </summary>
        private int CompareEdit(ST one, ST two)
        {
            if (one.LeftIndex < two.LeftIndex)
                return -1;
            if (one.LeftIndex > two.LeftIndex)
                return 1;
            if (one.RightIndex < two.RightIndex)
                return -1;
            if (one.RightIndex > two.RightIndex)
                return 1;

            if (one.DiffType == SequenceEditType.Locked && two.DiffType != SequenceEditType.Locked)
                return -1;
            if (two.DiffType == SequenceEditType.Locked && one.DiffType != SequenceEditType.Locked)
                return 1;
            return 0;
        }

        /// <summary>
        /// Serial counterpart of a worker task: InternalProcess splits the edit and its pieces go
        /// into result at editIndex, the slot the caller removed the edit from. Returns how many
        /// elements left the Processing state, for the progress count.
        /// </summary>
        private int Process(IDiffProgress progress, List<ST> result, ST edit, int editIndex)
        {
            List<ST> outputEdits = InternalProcess(progress, edit, out int unprocessedLinesRemoved);

            // On cancellation InternalProcess may return null, so nothing is inserted and 0 is
            // returned.
            if ((progress != null) && (progress.IsCancelled))
                return 0;

            result.InsertRange(editIndex, outputEdits);

            return unprocessedLinesRemoved;
        }

        private void ConcurrentInternalParallelProcess(
            IDiffProgress progress,
            int jobId,
            ST edit,
            Stack<ST> processing,
            List<ST> finished)
        {
            // Runs on the thread pool. The finally block returns the slot on every exit, including
            // cancellation and exceptions, which the coordinator needs before it can see all slots
            // free.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    int unprocessedLinesRemoved;
                    List<ST> outputEdits0 = InternalProcess(progress, edit, out unprocessedLinesRemoved);

                    if ((progress != null) && (progress.IsCancelled))
                        return;

                    foreach (ST finalEdit in outputEdits0)
                    {
                        // Pieces still marked Processing go back to the shared stack for the
                        // coordinator to pick up; the others are final.
                        if (finalEdit.DiffType == SequenceEditType.Processing)
                        {
                            lock (processing)
                                processing.Push(finalEdit);
                        }
                        else
                        {
                            // The finished list and m_finishedAmount are both updated under the
                            // lock on finished, as other tasks add to them at the same time.
                            lock (finished)
                            {
                                finished.Add(finalEdit);
                                m_finishedAmount += finalEdit.LeftLength + finalEdit.RightLength;
                            }
                        }
                    }
                }
                finally
                {
                    m_threadingManager.Release(jobId);
                }
            });
        }

        /// <summary>
        /// Splits one Processing edit into at most three pieces: the part before the chosen
        /// matching run, the run as a Match, and the part after it. A piece that is empty on one
        /// side becomes OnlyInLeft or OnlyInRight; a piece with elements on both sides stays
        /// Processing for a later round. unprocessedLinesRemoved counts the elements whose pieces
        /// are no longer Processing.
        /// </summary>
        private List<ST> InternalProcess(IDiffProgress progress, ST edit, out int unprocessedLinesRemoved)
        {
            unprocessedLinesRemoved = 0;

            List<ST> result = new List<ST>(3);

            int matchLength;
            int leftIndex;
            int rightIndex;

            if (edit.LeftLength > 0 && edit.RightLength > 0)
            {
                // Special case for a single entry on each side
                if (edit.LeftLength == 1 && edit.RightLength == 1)
                {
                    // Two single elements match when their similarity reaches the threshold;
                    // otherwise both are reported as unmatched below.
                    if (IsLeftRightSimilar(edit.LeftIndex, edit.RightIndex) >= m_lcsEqualityThreshold)
                    {
                        leftIndex = edit.LeftIndex;
                        rightIndex = edit.RightIndex;
                        matchLength = 1;
                    }
                    else
                    {
                        leftIndex = edit.LeftIndex;
                        rightIndex = edit.RightIndex;
                        matchLength = 0;
                    }
                }
                else
                {
                    // The arrays' last indices are passed so FindLCS can express positions as a
                    // fraction of the whole sequence.
                    matchLength = FindLCS(progress, m_left.Length - 1, m_right.Length - 1, edit.LeftIndex, edit.LeftLength, edit.RightIndex, edit.RightLength, out leftIndex, out rightIndex);
                }
            }
            else
            {
                // One side is empty, so nothing can match.
                leftIndex = edit.LeftIndex;
                rightIndex = edit.RightIndex;
                matchLength = 0;
            }

            if ((progress != null) && (progress.IsCancelled))
                return null;

            // With no match every element is final. Example: an edit at left 4 length 2, right 9
            // length 3 gives an OnlyInLeft at left 4 length 2 and an OnlyInRight at right 9 length
            // 3, and counts 5 elements as removed.
            if (matchLength == 0)
            {
                if (edit.LeftLength > 0)
                {
                    ST onlyInLeft = new ST();
                    onlyInLeft.DiffType = SequenceEditType.OnlyInLeft;
                    onlyInLeft.LeftIndex = edit.LeftIndex;
                    onlyInLeft.LeftLength = edit.LeftLength;
                    onlyInLeft.RightIndex = edit.RightIndex;
                    onlyInLeft.RightLength = 0;
                    result.Add(onlyInLeft);
                }
                if (edit.RightLength > 0)
                {
                    ST onlyInRight = new ST();
                    onlyInRight.DiffType = SequenceEditType.OnlyInRight;
                    // The OnlyInRight piece is placed after the left block on the left side,
                    // keeping left positions in order when both pieces are emitted.
                    onlyInRight.LeftIndex = edit.LeftIndex + edit.LeftLength;
                    onlyInRight.LeftLength = 0;
                    onlyInRight.RightIndex = edit.RightIndex;
                    onlyInRight.RightLength = edit.RightLength;
                    result.Add(onlyInRight);
                }

                unprocessedLinesRemoved = edit.LeftLength + edit.RightLength;

                return result;
            }

            // Example: an edit at left 0 length 10, right 0 length 8, with a run at left 3, right
            // 2 of length 4. The prefix is left 0 length 3, right 0 length 2 and stays Processing;
            // the Match counts 8 elements; the suffix is left 7 length 3, right 6 length 2, also
            // Processing.
            if (leftIndex > edit.LeftIndex || rightIndex > edit.RightIndex)
            {
                ST unprocessed = new ST();
                unprocessed.LeftIndex = edit.LeftIndex;
                unprocessed.LeftLength = leftIndex - edit.LeftIndex;
                unprocessed.RightIndex = edit.RightIndex;
                unprocessed.RightLength = rightIndex - edit.RightIndex;
                result.Add(unprocessed);

                // Apend unsynced lines
                if (unprocessed.LeftLength < 1)
                {
                    unprocessed.DiffType = SequenceEditType.OnlyInRight;
                    unprocessedLinesRemoved += (unprocessed.LeftLength + unprocessed.RightLength);
                }
                else if (unprocessed.RightLength < 1)
                {
                    unprocessed.DiffType = SequenceEditType.OnlyInLeft;
                    unprocessedLinesRemoved += (unprocessed.LeftLength + unprocessed.RightLength);
                }
                else
                {
                    unprocessed.DiffType = SequenceEditType.Processing;
                }
            }

            ST matchEdit = new ST();
            matchEdit.DiffType = SequenceEditType.Match;
            matchEdit.LeftIndex = leftIndex;
            matchEdit.LeftLength = matchLength;
            matchEdit.RightIndex = rightIndex;
            matchEdit.RightLength = matchLength;
            result.Add(matchEdit);

            unprocessedLinesRemoved += (matchEdit.LeftLength + matchEdit.RightLength);

            // Elements after the run on each side, clamped to zero below. When FindLCS searched
            // only the start of the range because of the comparison cap, the rest lands in this
            // suffix and is handled in a later round.
            int keepRight0 = (edit.LeftIndex + edit.LeftLength) - (leftIndex + matchLength);
            int keepRight1 = (edit.RightIndex + edit.RightLength) - (rightIndex + matchLength);
            if (keepRight0 > 0 || keepRight1 > 0)
            {
                ST unprocessed = new ST();
                unprocessed.LeftIndex = leftIndex + matchLength;
                unprocessed.LeftLength = MathUtils.Max(0, keepRight0);
                unprocessed.RightIndex = rightIndex + matchLength;
                unprocessed.RightLength = MathUtils.Max(0, keepRight1);
                result.Add(unprocessed);

                if (unprocessed.LeftLength < 1)
                {
                    unprocessed.DiffType = SequenceEditType.OnlyInRight;
                    unprocessedLinesRemoved += (unprocessed.LeftLength + unprocessed.RightLength);
                }
                else if (unprocessed.RightLength < 1)
                {
                    unprocessed.DiffType = SequenceEditType.OnlyInLeft;
                    unprocessedLinesRemoved += (unprocessed.LeftLength + unprocessed.RightLength);
                }
                else
                {
                    unprocessed.DiffType = SequenceEditType.Processing;
                }
            }

            return result;
        }

        /// <summary>
        /// This is designed to be overridden
        /// </summary>
        public virtual float WeighTokensForLCS(
            int leftIndex,
            int rightIndex,
            int length,
            int leftRelativeIndex,
            int rightRelativeIndex,
            float leftPercentIndex,
            float rightPercentIndex)
        {
            // The base weight is the run length, so the longest run wins and ties fall to the
            // similarity term that FindLCS adds.
            return length;
        }

        /// <summary>
        /// Looks for one contiguous run: from every start pair inside the ranges it extends a run
        /// while elements stay similar, weighs the run and keeps the heaviest. The weight is
        /// WeighTokensForLCS plus a tenth of the summed similarities. Returns the run length with
        /// its start indices, or 0 with both indices 0 when no pair matches or the search is
        /// cancelled.
        /// </summary>
        public virtual int FindLCS(IDiffProgress progress, int leftMaxIndex, int rightMaxIndex, int leftIndex, int leftLength, int rightIndex, int rightLength, out int lcsLeftIndex, out int lcsRightIndex)
        {
            // Kept at least 1 because they divide the positions passed to WeighTokensForLCS.
            leftMaxIndex = MathUtils.Max(leftMaxIndex, 1);
            rightMaxIndex = MathUtils.Max(rightMaxIndex, 1);

            lcsLeftIndex = 0;
            lcsRightIndex = 0;

            float maxWeight = -1.0f;
            int lcsLength = 0;

            // Protection for huge inputs
            // If you double the sizes of the inputs then the algorithm takes 4x as long
            if ((long)leftLength * rightLength > m_lcsMaxComparisons)
            {
                // Don't be too evil about smaller edits...
                if (leftLength < rightLength)
                {
                    // Only the start of the longer range is searched. Example: left 100 and right
                    // 1,000,000 give 100,000,000 pairs, above 25,000,000, so right becomes
                    // 25,000,000 / 100 = 250,000. With left 8,000 and right 9,000, right would
                    // become 3,125, shorter than left, so both are cut to 5,000.
                    rightLength = m_lcsMaxComparisons / leftLength;
                    if (rightLength < leftLength)
                    {
                        leftLength = m_lcsMaxComparisonsSqrt;
                        rightLength = m_lcsMaxComparisonsSqrt;
                    }
                }
                else
                {
                    leftLength = m_lcsMaxComparisons / rightLength;
                    if (leftLength < rightLength)
                    {
                        leftLength = m_lcsMaxComparisonsSqrt;
                        rightLength = m_lcsMaxComparisonsSqrt;
                    }
                }
            }

            for (int l = 0; l < leftLength; l++)
            {
                // No longer match than the one already found is possible from here
                if (leftLength - l < lcsLength)
                    break;

                for (int r = 0; r < rightLength; r++)
                {
                    if ((progress != null) && (progress.IsCancelled))
                        return 0;

                    // The same cut-off on the right side: fewer elements remain than the current
                    // best length.
                    if (rightLength - r < lcsLength)
                        break;

                    int matchLength = 0;
                    float matchWeight = 0.0f;

                    float similarity;
                    while ((similarity = IsLeftRightSimilar(leftIndex + l + matchLength, rightIndex + r + matchLength)) >= m_lcsEqualityThreshold)
                    {
                        matchLength++;
                        matchWeight += similarity;

                        // Stops at the end of the searched range on either side.
                        if ((l + matchLength >= leftLength) || (r + matchLength >= rightLength))
                            break;
                    }

                    if (matchLength > 0)
                    {
                        // Fractions run from 0 at the array's first element to 1 at its last; for
                        // example, left index 50 in a 101-element array gives 50 / 100 = 0.5.
                        float weight = WeighTokensForLCS(leftIndex + l, rightIndex + r, matchLength, l, r, (leftIndex + l) / (float)leftMaxIndex, (rightIndex + r) / (float)rightMaxIndex);
                        // Factor in quality as a tie-breaker
                        weight += matchWeight * 0.1f;

                        // Strictly greater, so among equal weights the first one found, with the
                        // lowest l and then the lowest r, is kept.
                        if (weight > maxWeight)
                        {
                            lcsLength = matchLength;
                            maxWeight = weight;
                            lcsLeftIndex = leftIndex + l;
                            lcsRightIndex = rightIndex + r;
                        }
                    }
                }
            }

            return lcsLength;
        }
    }
}
