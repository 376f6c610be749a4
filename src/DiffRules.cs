/*
 * Mutable settings that control a diff run. CopyTo copies all twelve fields onto another instance.
 * GetRulesHash folds all of them into one 32-bit value, so rule sets can be compared without
 * checking each field. Any new field must be added to both methods, or copies and hashes will miss
 * it.
 */
using Lidgren.Core;

namespace DiffCore
{
	public sealed class DiffRules
	{
		public int SpacesPerTab;
		public DifferFeatures Features = DifferFeatures.Default;

		// string
		public bool IgnoreWhitespaceLengthChanges;
		public bool IgnoreAddedBlankLines;
		/// <summary>
		/// Characters treated as delimiters. The string is shared by reference when copied, which
		/// is harmless because strings are immutable.
		/// </summary>
		public string Delimiters = ",.|;:!#\"()[]{}*/\\<>=+-";
		public InLineDiffMode StringDiffMode = InLineDiffMode.CharacterSmart;
		public bool StringCharacterSliding = true;
		public bool LinesLCSDistanceHint;
		public LineDiffMode LineDiffMode = LineDiffMode.ForceIgnoreWhitespace;
		public bool UseThreading = true;
		public bool TmpDevFlipFeature;

		public bool DebugDiffing;

		/// <summary>
		/// Overwrites every field of target. The Delimiters string is shared rather than
		/// duplicated.
		/// </summary>
		public void CopyTo(DiffRules target)
		{
			target.SpacesPerTab = SpacesPerTab;
			target.Features = Features;

			// string
			target.IgnoreWhitespaceLengthChanges = IgnoreWhitespaceLengthChanges;
			target.IgnoreAddedBlankLines = IgnoreAddedBlankLines;
			target.Delimiters = Delimiters;
			target.StringDiffMode = StringDiffMode;
			target.LineDiffMode = LineDiffMode;
			target.StringCharacterSliding = StringCharacterSliding;
			target.UseThreading = UseThreading;
			target.TmpDevFlipFeature = TmpDevFlipFeature;
			
			// tool
			target.DebugDiffing = DebugDiffing;
			target.LinesLCSDistanceHint = LinesLCSDistanceHint;
		}

		public void SetSpacesPerTab(int spacesPerTab)
		{
			SpacesPerTab = spacesPerTab;
		}

		/// <summary>
		/// Builds a fresh Hasher each call, so the result depends only on the current field values.
		/// The enums are cast to byte, so only their low 8 bits enter the hash.
		/// </summary>
		public uint GetRulesHash()
		{
			Hasher hasher = new Hasher();
			hasher.Add((uint)Features);

			hasher.Add((uint)SpacesPerTab);

			hasher.Add(IgnoreWhitespaceLengthChanges);
			hasher.Add(IgnoreWhitespaceLengthChanges);
			hasher.Add(IgnoreAddedBlankLines);
			hasher.Add(StringCharacterSliding);
			hasher.Add(UseThreading);
			hasher.Add(TmpDevFlipFeature);

			hasher.Add((byte)LineDiffMode);
			hasher.Add((byte)StringDiffMode);
			hasher.Add(LinesLCSDistanceHint);
			hasher.Add(DebugDiffing);

			hasher.Add(Delimiters);

			hasher.Add(Delimiters);
			hasher.Add(Delimiters);

			return hasher.Finalize32();
		}
	}
}
