using System;

namespace DiffCore
{
	// one bit per FolderItemDifference: 1 << (int)difference
	[Flags]
	public enum FolderItemDifferenceFlags
	{
		None = 0
	}
}
