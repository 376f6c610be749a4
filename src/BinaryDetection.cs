/*
 * Decides whether a file should be treated as binary. It first looks up the hash of the file's
 * extension in two sets built by the static constructor, and only opens the file when the
 * extension is in neither set. The file test combines a byte-order-mark check with a scan for
 * adjacent zero bytes in the first block. IsBinaryFast uses only the binary set and never touches
 * the file.
 */
using System.IO;
using System.Collections.Generic;
using Lidgren.Core;

namespace DiffCore
{
	public static class BinaryDetection
	{
		/// <summary>
		/// Hashes from StringUtils.GetExtensionLowerHash for extensions always reported as binary.
		/// Filled once by the static constructor and only read afterwards.
		/// </summary>
		private static HashSet<uint> s_knownBinary;
		/// <summary>
		/// Hashes for extensions always reported as text, so no file is opened for them.
		/// </summary>
		private static HashSet<uint> s_knownText;

		/// <summary>
		/// Returns false for null, blank or unreadable names, and for known text extensions. For
		/// other files it returns true only when there is no BOM and two adjacent zero bytes appear
		/// in the first read block.
		/// </summary>
		public static bool IsBinary(string filename)
		{
			if (string.IsNullOrWhiteSpace(filename))
				return false; // per definition

			// The filename is hashed with the same function that built the sets, so a lookup
			// matches whenever the hashes are equal.
			var hash = StringUtils.GetExtensionLowerHash(filename);
			if (s_knownBinary.Contains(hash))
				return true;
			if (s_knownText.Contains(hash))
				return false;
			// Any failure while opening or reading, such as a missing file or denied access, falls
			// to the catch block and counts as text.
			try
			{
				using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					var rdr = new BinaryReader(stream);
					stream.Seek(0, SeekOrigin.Begin);
					int hasBom = HasByteOrderMark(rdr);
					// Rewinds so the zero-byte scan also covers the BOM bytes instead of starting
					// after them.
					stream.Seek(0, SeekOrigin.Begin);
					bool hasNulls = HasConsequtiveNullCharacters(rdr);
					// A UTF-16LE file with zero bytes gives 2 - 1 = 1 and counts as text. A file
					// with no BOM but with zero bytes gives 0 - 1 = -1 and counts as binary.
					int confidence = hasBom + (hasNulls ? -1 : 0);
					return confidence < 0;
				}
			}
			catch (System.Exception)
			{
				// such as file not found
				return false;
			}
		}

		/// <summary>
		/// Returns the length in bytes of a recognised BOM (3 for UTF-8, 2 for UTF-16LE, 4 for
		/// UTF-7), or 0 if none is found.
		/// </summary>
		private static int HasByteOrderMark(BinaryReader rdr)
		{
			var bytes = new byte[4];
			int count = rdr.Read(bytes, 0, 4);
			// Bytes beyond count remain zero from the new array. The count checks keep those
			// unread bytes from being matched.
			if (count < 2)
				return 0;
			byte a = bytes[0];
			byte b = bytes[1];
			byte c = bytes[2];
			byte d = bytes[3];

			if (a == 0xEF && b == 0xBB && count >= 3 && c == 0xBF)
				return 3;
			if (a == 0xFF && b == 0xFE)
				return 2; //UTF-16LE
			if (a == 0x2B && b == 0x2F && count >= 4 && c == 0x76 && (d == 0x38 || d == 0x39 || d == 0x2b || d == 0x2f))
				return 4; //UTF-7 BOM

			return 0;
		}

		/// <summary>
		/// Reads one block of at most 4096 bytes; a single Read call may return fewer. For example,
		/// bytes 41 00 00 give true when i = 2.
		/// </summary>
		private static bool HasConsequtiveNullCharacters(BinaryReader rdr)
		{
			var bytes = new byte[4096];
			int count = rdr.Read(bytes, 0, bytes.Length);
			if (count <= 0)
				return false;
			// Starts at 1 so each byte is paired with the one before it. A file of one byte never
			// enters the loop and gives false.
			for (int i = 1; i < count; ++i)
			{
				if (bytes[i - 1] == 0x00 && bytes[i] == 0x00)
					return true;
			}
			return false;
		}
		static BinaryDetection()
		{
			s_knownBinary = new HashSet<uint>();
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".exe"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".bin"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".dll"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".pdb"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".raw"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".png"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".jpg"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".jpeg"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".tga"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".wav"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".wmv"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".avi"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".mp3"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".mp4"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".mov"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".mkv"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".dat"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".cas"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".pak"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".pkg"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".cab"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".msi"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".zip"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".rar"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".gz"));
			s_knownBinary.Add(StringUtils.GetExtensionLowerHash(".7z"));

			s_knownText = new HashSet<uint>();
			s_knownText.Add(StringUtils.GetExtensionLowerHash(".txt"));
			s_knownText.Add(StringUtils.GetExtensionLowerHash(".c"));
			s_knownText.Add(StringUtils.GetExtensionLowerHash(".cpp"));
			s_knownText.Add(StringUtils.GetExtensionLowerHash(".h"));
			s_knownText.Add(StringUtils.GetExtensionLowerHash(".cs"));
			s_knownText.Add(StringUtils.GetExtensionLowerHash(".py"));
			s_knownText.Add(StringUtils.GetExtensionLowerHash(".java"));
			s_knownText.Add(StringUtils.GetExtensionLowerHash(".js"));
			s_knownText.Add(StringUtils.GetExtensionLowerHash(".bat"));
			s_knownText.Add(StringUtils.GetExtensionLowerHash(".xml"));
			s_knownText.Add(StringUtils.GetExtensionLowerHash(".json"));
			s_knownText.Add(StringUtils.GetExtensionLowerHash(".yml"));
			s_knownText.Add(StringUtils.GetExtensionLowerHash(".htm"));
			s_knownText.Add(StringUtils.GetExtensionLowerHash(".html"));
		}

		/// <summary>
		/// Checks only the binary extension set. Unknown and text extensions both give false, and
		/// no file access happens.
		/// </summary>
		public static bool IsBinaryFast(string filename)
		{
			uint hash = StringUtils.GetExtensionLowerHash(filename);
			return s_knownBinary.Contains(hash);
		}
	}
}
