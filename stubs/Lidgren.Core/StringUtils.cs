// Replacement for Lidgren.Core's StringUtils, written from DiffCore's calls; not the original library.
using System.IO;

namespace Lidgren.Core
{
	public static class StringUtils
	{
		/// <summary>
		/// Hash of the lower cased extension (including the dot) of a file name or path
		/// </summary>
		public static uint GetExtensionLowerHash(string path)
		{
			var hasher = Hasher.Create();
			hasher.Add(Path.GetExtension(path).ToLowerInvariant());
			return hasher.Finalize32();
		}

		/// <summary>
		/// Last item of a relative path, such as the file name
		/// </summary>
		public static string LastPathItem(string path)
		{
			return path.Substring(path.LastIndexOf(Path.DirectorySeparatorChar) + 1);
		}

		/// <summary>
		/// Last folder name of a relative path ending with a separator
		/// </summary>
		public static string LastPathItemNoEndingSlash(string path)
		{
			return LastPathItem(path.TrimEnd(Path.DirectorySeparatorChar));
		}
	}
}
