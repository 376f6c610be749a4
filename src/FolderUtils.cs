/*
 * Collects the full paths of all files under a folder, depth-first, files of each folder before
 * its subfolders.
 */
using System.Collections.Generic;
using System.IO;

namespace DiffCore
{
	public static class FolderUtils
	{
		public static List<string> GetAllFiles(string path)
		{
			var retval = new List<string>();
			
			GetFilesRecurse(retval, path);

			return retval;
		}

		private static void GetFilesRecurse(List<string> retval, string path)
		{
			try
			{
				foreach (var f in Directory.EnumerateFiles(path))
				{
					retval.Add(f);
				}
			}
			catch
			{

			}

			// Errors from unreadable folders are swallowed, so the list may be partial.
			try
			{
				foreach (var d in Directory.EnumerateDirectories(path))
				{
					GetFilesRecurse(retval, d);
				}
			}
			catch
			{

			}
		}
	}

}
