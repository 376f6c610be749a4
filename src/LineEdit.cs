/*
 * Represents a line-level edit that adds a DisplayType to SequenceEdit; DisplayType is folded into
 * both hash forms and copied with the base fields, and ConsumeLines trims lines from the edit's
 * front.
 */
using System;
using System.Collections.Generic;
using Lidgren.Core;

namespace DiffCore
{
	[System.Diagnostics.DebuggerDisplay("Left: idx {LeftIndex} len {LeftLength}     Right: idx {RightIndex} len {RightLength}     Type: {DiffType}     DisplayType: {DisplayType}")]
	public sealed class LineEdit : SequenceEdit
	{
		public SequenceEditType DisplayType;

		public override ulong GetOldLongHash()
		{
			return base.GetOldLongHash() ^ ((ulong)(byte)DisplayType << 6);
		}

		public override void AppendLongHash(ref Hasher hasher)
		{
			base.AppendLongHash(ref hasher);
			hasher.Add((ulong)(byte)DisplayType << 6);
		}

		/// <summary>
		/// Target must be a LineEdit, otherwise the cast throws.
		/// </summary>
		public override void CopyTo(SequenceEdit target)
		{
			base.CopyTo(target);

			((LineEdit)target).DisplayType = DisplayType;
		}

		public void ConsumeLines(int numLines)
		{
			// Match and Changed advance both sides; for example, left index 10 length 5 consuming
			// 2 becomes index 12 length 3.
			if (DiffType == SequenceEditType.Match || DiffType == SequenceEditType.OnlyInLeft || DiffType == SequenceEditType.Changed)
			{
				LeftIndex += numLines;
				LeftLength -= numLines;
			}

			if (DiffType == SequenceEditType.Match || DiffType == SequenceEditType.OnlyInRight || DiffType == SequenceEditType.Changed)
			{
				RightIndex += numLines;
				RightLength -= numLines;
			}
		}
	}
}
