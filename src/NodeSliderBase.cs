using System;
using System.Collections.Generic;
using System.Diagnostics;
using Lidgren.Core;

namespace DiffCore
{
	public abstract class NodeSliderBase<TOK, EDIT>
		where EDIT : SequenceEdit, new()
	{
		protected SequenceDiffer<TOK, EDIT> m_differ;

		public NodeSliderBase(SequenceDiffer<TOK, EDIT> differ)
		{
			m_differ = differ;
		}

		protected abstract float SlidingScore(IList<TOK> left, IList<TOK> right, List<EDIT> edits, int editIndex, int slideAmount);

		protected bool IsValidSlideTargetType(List<EDIT> edits, int index)
		{
			var diffType = edits[index].DiffType;
			return diffType == SequenceEditType.Match || diffType == SequenceEditType.Changed;
		}

		[Conditional("DEBUG")]
		protected void DebugNodeSliding(string str)
		{
		}

		[Conditional("DEBUG")]
		protected void DebugNodeSlidingLine(string str)
		{
		}

		// NOTE: could be called recursively multiple times and reevaluated to propogate results but it's expensive and need to work out max looping
		// in a generalized way, should be fine for now
		public bool Perform(IList<TOK> left, IList<TOK> right, List<EDIT> edits)
		{
			bool outputChanged = false;

			for (int editIndex = 0; editIndex < edits.Count; editIndex++)
			{
				EDIT edit = edits[editIndex];
				var diffType = edit.DiffType;
				if (diffType == SequenceEditType.OnlyInLeft || diffType == SequenceEditType.OnlyInRight)
				{
					int bestSlideDistance = 0;
					float bestAmount = float.MinValue;
					DebugNodeSliding("SLIDING " + diffType + " at " + editIndex);

					// max displacement (left/right) for the edit diff
					int minimum = 0;
					int maximum = 0;

					if (editIndex > 0 && IsValidSlideTargetType(edits, editIndex - 1))
						minimum = -MathUtils.Min(MagicNumbers.kMaxNodeSlidingRows, edits[editIndex - 1].LeftLength);

					if (editIndex < edits.Count - 1 && IsValidSlideTargetType(edits, editIndex + 1))
						maximum = MathUtils.Min(MagicNumbers.kMaxNodeSlidingRows, edits[editIndex + 1].LeftLength);

					bool hasComputedZeroScore = false;
					for (int slideAmount = minimum; slideAmount <= maximum; ++slideAmount)
					{
						// ignore no-opts
						if (slideAmount == 0)
							continue;

						// something stopped the slide from happening
						if (!CanSlideEdit(edits, editIndex, slideAmount))
							continue;

						if (!hasComputedZeroScore)
						{
							bestSlideDistance = 0;
							bestAmount = SlidingScore(left, right, edits, editIndex, 0);
							hasComputedZeroScore = true;
						}

						float score = SlidingScore(left, right, edits, editIndex, slideAmount);
						DebugNodeSlidingLine("slide down " + slideAmount + " gives a score of " + score);
						if (score > bestAmount)
						{
							bestSlideDistance = slideAmount;
							bestAmount = score;
						}
					}

					DebugNodeSliding("=> best slide distance is " + bestSlideDistance + ", score " + bestAmount);

					// move upwards past previous edit
					while (bestSlideDistance < 0)
					{
						outputChanged = true;
						SlideEditUp(edits, editIndex);
						bestSlideDistance++;
					}

					// move downwards past next edit
					while (bestSlideDistance > 0)
					{
						outputChanged = true;
						DebugNodeSlidingLine("sliding down the edit at " + editIndex + " that is " + edits[editIndex]);

						bool insertSwapEdit;
						SlideEditDown(edits, editIndex, out insertSwapEdit);

			#if DEBUG
						if (insertSwapEdit)
						{
							DebugNodeSlidingLine(" inserted new idx at above edit, edit at " + (editIndex + 1) + " is " + edits[editIndex + 1]);
						}
			#endif

						if (insertSwapEdit)
							editIndex++;

						bestSlideDistance--;
					}
				}
			}

			return outputChanged;
		}

		protected bool CanSlideEdit(List<EDIT> edits, int index, int steps)
		{
			if (steps == 0)
				return true;

			if (index < 0 || index >= edits.Count)
				return false;

			var diffType = edits[index].DiffType;
			if (diffType != SequenceEditType.OnlyInLeft && diffType != SequenceEditType.OnlyInRight)
			{
				return false;
			}

			if (steps < 0)
			{
				if (index <= 0)
				{
					return false;
				}

				if (!IsValidSlideTargetType(edits, index - 1))
				{
					return false; // node above is not a match, do not slide node up past an insert/delete
				}

				var topEdit = edits[index - 1];
				int topEditLength = diffType == SequenceEditType.OnlyInLeft ? topEdit.LeftLength : topEdit.RightLength;
				if (topEditLength < -steps)
				{
					return false;
				}

				for (int slideAmount = -1; slideAmount >= steps; --slideAmount)
				{
					var curEdit = edits[index];

					switch (diffType)
					{
					case SequenceEditType.OnlyInLeft:
						if (m_differ.IsLeftEqualIgnoreWhitespace(curEdit.LeftIndex + curEdit.LeftLength + slideAmount,
								edits[index - 1].LeftIndex + edits[index - 1].LeftLength + slideAmount) <= 0.25f)
						{
							return false;
						}
						break;

					case SequenceEditType.OnlyInRight:
						if (m_differ.IsRightEqual(curEdit.RightIndex + curEdit.RightLength + slideAmount,
								edits[index - 1].RightIndex + edits[index - 1].RightLength + slideAmount) <= 0.25f)
						{
							return false;
						}
						break;

					default:
						return false;
					}
				}
			}
			else
			{
				if (index >= edits.Count - 1)
				{
					return false;
				}

				if (!IsValidSlideTargetType(edits, index + 1))
				{
					return false; // node underneath is not a match, do not slide node down past an insert/delete
				}

				var downEdit = edits[index + 1];
				int downEditLength = diffType == SequenceEditType.OnlyInLeft ? downEdit.LeftLength : downEdit.RightLength;
				if (downEditLength < steps)
				{
					return false;
				}

				for (int slideAmount = 1; slideAmount <= steps; ++slideAmount)
				{
					var curEdit = edits[index];

					switch (edits[index].DiffType)
					{
					case SequenceEditType.OnlyInLeft:
						if (m_differ.IsLeftEqualIgnoreWhitespace(curEdit.LeftIndex + slideAmount - 1, edits[index + 1].LeftIndex + slideAmount - 1) <= 0.25f)
						{
							return false;
						}
						break;

					case SequenceEditType.OnlyInRight:
						if (m_differ.IsRightEqual(curEdit.RightIndex + slideAmount - 1, edits[index + 1].RightIndex + slideAmount - 1) <= 0.25f)
						{
							return false;
						}
						break;

					default:
						return false;
					}
				}
			}

			return true;
		}

		protected virtual SequenceEditType IsEditMatchOrChanged(EDIT edit)
		{
			CoreException.Throw("override in specific node sliders");
			return SequenceEditType.Processing;
		}

		protected void SlideEditDown(List<EDIT> edits, int index, out bool insertedEdit)
		{
			// slide edit index and edit index + 1 down
			edits[index].LeftIndex++;
			edits[index].RightIndex++;

			edits[index + 1].RightIndex++;
			edits[index + 1].RightLength--;
			edits[index + 1].LeftIndex++;
			edits[index + 1].LeftLength--;

			EDIT tempEdit = new EDIT();
			tempEdit.LeftIndex = edits[index].LeftIndex - 1;
			tempEdit.RightIndex = edits[index].RightIndex - 1;

			tempEdit.LeftLength = 1;
			tempEdit.RightLength = 1;
			tempEdit.DiffType = IsEditMatchOrChanged(tempEdit);

			edits.Insert(index, tempEdit);
			insertedEdit = true;
		}

		protected void SlideEditUp(List<EDIT> edits, int index)
		{
			// slide edit index - 1 and edit index up
			DebugNodeSlidingLine("sliding up the edit at " + index + " that is " + edits[index]);

			edits[index - 1].LeftLength--;
			edits[index - 1].RightLength--;
			edits[index].LeftIndex--;
			edits[index].RightIndex--;

			EDIT tempEdit = new EDIT();

			tempEdit.LeftIndex = edits[index].LeftIndex + edits[index].LeftLength;
			tempEdit.RightIndex = edits[index].RightIndex + edits[index].RightLength;
			tempEdit.LeftLength = 1;
			tempEdit.RightLength = 1;
			tempEdit.DiffType = IsEditMatchOrChanged(tempEdit);

			edits.Insert(index + 1, tempEdit);
		}
	}
}
