/*
 * Decides whether two files hold the same bytes. It compares lengths first, then reads both
 * streams in chunks the size of the smaller buffer and compares each pair of chunks.
 */
using System;
using System.IO;

namespace DiffCore
{
	public static class BinaryCompare
	{
		/// <summary>
		/// True if both files hold the same bytes; reads through the two (equally sized) buffers
		/// </summary>
		public static bool FilesEqual(string leftPath, string rightPath, byte[] bufferA, byte[] bufferB)
		{
			using (var left = new FileStream(leftPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			using (var right = new FileStream(rightPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				if (left.Length != right.Length)
					return false;

				int chunk = Math.Min(bufferA.Length, bufferB.Length);
				while (true)
				{
					// With end-of-stream throwing off, each read fills the chunk unless the file
					// ends. A count of zero on both sides means everything matched.
					int leftCount = left.ReadAtLeast(bufferA.AsSpan(0, chunk), chunk, false);
					int rightCount = right.ReadAtLeast(bufferB.AsSpan(0, chunk), chunk, false);
					if (leftCount != rightCount)
						return false;
					if (leftCount == 0)
						return true;
					if (!bufferA.AsSpan(0, leftCount).SequenceEqual(bufferB.AsSpan(0, rightCount)))
						return false;
				}
			}
		}
	}
}
