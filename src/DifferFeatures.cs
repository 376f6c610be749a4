/*
 * Bit flags selecting diff steps; Default combines five of the seven, leaving out
 * RemoveStupidBlankLines and ChangedStrictSimilar.
 */
using System;

namespace DiffCore
{
	[Flags]
	public enum DifferFeatures
	{
		RemoveEmptyEdits = 1 << 0,
		RemoveStupidBlankLines = 1 << 1,
		CreateChanged = 1 << 2,
		ChangedStrictSimilar = 1 << 3,
		PostCreateChangedEdits = 1 << 4,
		UseNodeSliding = 1 << 5,
		FixLineSplitters = 1 << 6,

		// the steps LinesDiffer runs
		Default = RemoveEmptyEdits | CreateChanged | PostCreateChangedEdits | UseNodeSliding | FixLineSplitters
	}
}
