using System;
using System.Collections.Generic;

namespace DiffCore
{
	/// <summary>
	/// An item (file or folder) of a FolderCompare; the class is supplied by the caller
	/// </summary>
	public interface IFolderCompareItem<TItem> where TItem : class, IFolderCompareItem<TItem>, new()
	{
		/// <summary>
		/// The new() constraint lets FolderCompare create the items itself, and Init then gives
		/// each one its state.
		/// </summary>
		void Init(FolderCompare<TItem> owner, int depth, string name, string relativePath, bool ignored, bool isDirectory, bool isBinary, FolderItemDifference difference, TItem parent, DateTime leftWriteTimeUtc, DateTime rightWriteTimeUtc, long leftLength, long rightLength);

		Dictionary<string, TItem> Children { get; }
		/// <summary>
		/// Settable because a folder takes a difference derived from its children, such as Mixed.
		/// </summary>
		FolderItemDifference Difference { get; set; }
		string Comment { get; set; }
		TItem Parent { get; }
		bool IsDirectory { get; }
		string RelativePath { get; }
	}
}
