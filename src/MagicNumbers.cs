namespace DiffCore
{
	public static class MagicNumbers
	{
		internal const float kMergeLinesLCSThreshold = 0.34f;
		internal const float kSimpleMergeThreshold = 0.35f;


		/* edit distance penalty, will add this penalty for each whitespace reduced line that the LCS edit distance covers, or will
		subtract this penalty per sliding unit when performing a node slide operation */
		public const float kRelativeDistancePenaltyPerLine = 0.005f;

		/* this is an absolute penalty and is not weighted with whitespace reduction */
		public const float kAbsoluteDistancePenaltyPerLine = 0.0001f;

		/* the default max sum of line distance penalty, per hunk */
		public const float kDefaultMaxPercentageDistancePenalty = 0.06f;
		public static float kMaxPercentageDistancePenalty = kDefaultMaxPercentageDistancePenalty;

		// Slight bonus for exact matches. This must not exist after any 1.0 similarity lines as those should still count for merge %s
		internal const float kExactMatchLCSBonus = 0.02f;
		internal const float kExactMatchLCSBonusPlusOne = 1.0f + kExactMatchLCSBonus;
		internal const float kInvExactMatchLCSBonusPlusOne = 1.0f / kExactMatchLCSBonusPlusOne;

		internal const int kLCSMinLinesPerStarts = 4;
		internal const int kMinHashSumTestCount = 4;

		// max number of rows that might be considered when sliding an edit for progressively better LCS match
		internal const int kMaxNodeSlidingRows = 12;

		// For node sliding equal/non-equal unchanged lines (due to longest common substring only lazily matching other lines)
		internal const float kNodeSlidingEqualityBonus	= 0.5f;
	}
}
