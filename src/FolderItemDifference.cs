/*
 * Per-item states of a folder compare; the example prints Comment for Exception items.
 */
namespace DiffCore
{
	public enum FolderItemDifference
	{
		Enqueued,
		Processing,
		Identical,
		WhitespaceDifferent,
		Different,
		BinaryDifferent,
		OnlyInLeft,
		OnlyInRight,
		Exception,
		Mixed
	}
}
