/*
 * Helper routines for diffing. Two DEBUG-only validators check edit lists and single edits, and
 * throw CoreException at the first broken rule. The other helpers measure lines: one tests a span
 * for blankness and one computes leading indentation in tab units.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Lidgren.Core;

namespace DiffCore
{
	public static class DiffHelper
	{
		/// <summary>
		/// The call is removed outside DEBUG builds. An empty list passes. Otherwise the first edit
		/// must start at 0 on both sides, and each side's index may stay equal but may not decrease
		/// from one edit to the next.
		/// </summary>
		[Conditional("DEBUG")]
		public static void ValidateEdits<T>(IList<T> edits, bool allowProcessing=true, bool allowLengthMismatchOnMatches=false, bool allowLengthMismatchOnChanges=false)
			where T : SequenceEdit
		{
			if (edits.Count < 1)
				return; // nothing to validate!

			if (edits[0].LeftIndex != 0 || edits[0].RightIndex != 0)
				CoreException.Throw("Failed to validate edits: don't start at line index 0!");

			// Starting at -1 lets the first edit pass the backwards check.
			int leftIndex = -1;
			int rightIndex = -1;

			foreach (T edit in edits)
			{
				if ((edit.LeftIndex < leftIndex))
					CoreException.Throw("Left index went backwards! previous was " + leftIndex + " this is " + edit.LeftIndex);
				leftIndex = edit.LeftIndex;

				if ((edit.RightIndex < rightIndex))
					CoreException.Throw("Right index went backwards! previous was " + rightIndex + " this is " + edit.RightIndex);
				rightIndex = edit.RightIndex;
			}
		}

		/// <summary>
		/// Checks a single edit on its own: a one-sided edit has zero length on the other side, and
		/// no index or length is negative. Changed and Match edits need equal lengths unless the
		/// matching allow flag is set. Processing edits pass unless allowProcessing is false.
		/// </summary>
		[Conditional("DEBUG")]
		public static void ValidateEdit(SequenceEdit edit, bool allowProcessing = true, bool allowLengthMismatchOnMatches = false, bool allowLengthMismatchOnChanges = false)
		{
			if (edit.DiffType == SequenceEditType.OnlyInLeft && edit.RightLength > 0)
				CoreException.Throw("DiffType is OnlyInLeft but right has length!");
			if (edit.DiffType == SequenceEditType.OnlyInRight && edit.LeftLength > 0)
				CoreException.Throw("DiffType is OnlyInLeft but right has length!");

			if (!allowProcessing && edit.DiffType == SequenceEditType.Processing)
				CoreException.Throw("Found SequenceEditType.Processing!");

			if (edit.LeftIndex < 0 || edit.RightIndex < 0 || edit.LeftLength < 0 || edit.RightLength < 0)
				CoreException.Throw("SequenceEdit with negative length!");
			if (!allowLengthMismatchOnChanges && edit.DiffType == SequenceEditType.Changed && (edit.LeftLength != edit.RightLength))
				CoreException.Throw("SequenceEdit DiffType=Changed with differing left/right length!");
			if (!allowLengthMismatchOnMatches && edit.DiffType == SequenceEditType.Match && (edit.LeftLength != edit.RightLength))
				CoreException.Throw("SequenceEdit DiffType=Match with differing left/right length!");
		}
		
		/// <summary>
		/// An empty span returns true, and so does a span made only of whitespace.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsNullOrWhiteSpace(ReadOnlySpan<char> one)
		{
			return one.Length < 1 || one.IsWhiteSpace();
		}

		/// <summary>
		/// Counts leading indentation in tab units: each tab adds 1 and each space adds
		/// 1/spacesPerTab. Counting stops at the first other character. For example, with
		/// spacesPerTab = 4, the line "\t  x" gives 1 + 0.25 + 0.25 = 1.5.
		/// </summary>
		public static float GetIndentationAmount(ReadOnlySpan<char> line, int spacesPerTab)
		{
			float spaceFunc = 1.0f / spacesPerTab;
			float ctr = 0.0f;
			for (int i = 0; i < line.Length; ++i)
			{
				char c = line[i];
				if (c == '\t')
					ctr += 1;
				else if (c == ' ')
					ctr += spaceFunc;
				else
					break;
			}
			return ctr;
		}
	}
}
