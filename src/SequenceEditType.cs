/*
 * Kinds of sequence edit, stored in a byte; the example diffs Changed pairs in line.
 */
namespace DiffCore
{
	public enum SequenceEditType : byte
	{
		Processing,
		Match,
		OnlyInLeft,
		OnlyInRight,
		Changed,
		Edited,
		Locked
	}
}
