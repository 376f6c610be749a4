/*
 * Command-line example that takes two paths. Two existing folders are handed to a folder compare,
 * and every item's difference is printed. Otherwise both paths must be files: each is checked for
 * binary content and encoding, and text files are line-diffed with LinesDiffer. The output prints
 * matching lines indented, and removed and added lines with minus and plus. Paired lines inside a
 * changed block also get a character-level diff. Exit code 2 means a wrong argument count, 1 a
 * path that is not a file, and 0 everything else.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DiffCore;
using DiffCore.Internal;

namespace DiffExample
{
	// The folder compare's item class is the caller's: this is the example's
	public sealed class FolderItem : IFolderCompareItem<FolderItem>
	{
		public Dictionary<string, FolderItem> Children { get; private set; }
		public FolderItemDifference Difference { get; set; }
		public string Comment { get; set; }
		public FolderItem Parent { get; private set; }
		public bool IsDirectory { get; private set; }
		public string RelativePath { get; private set; }
		public bool Ignored { get; private set; }

		/// <summary>
		/// Only directories get a Children dictionary, so a file item's Children stays null.
		/// </summary>
		public void Init(FolderCompare<FolderItem> owner, int depth, string name, string relativePath, bool ignored, bool isDirectory, bool isBinary, FolderItemDifference difference, FolderItem parent, DateTime leftWriteTimeUtc, DateTime rightWriteTimeUtc, long leftLength, long rightLength)
		{
			RelativePath = relativePath;
			Ignored = ignored;
			IsDirectory = isDirectory;
			Difference = difference;
			Parent = parent;
			Children = isDirectory ? new Dictionary<string, FolderItem>() : null;
		}
	}

	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 2)
			{
				Console.WriteLine("usage: DiffExample LEFT RIGHT (two files or two folders)");
				return 2;
			}

			// A folder paired with a file falls through to the file checks, where the folder fails
			// File.Exists and the program returns 1.
			if (Directory.Exists(args[0]) && Directory.Exists(args[1]))
				return CompareFolders(args[0], args[1]);

			foreach (var path in args)
			{
				if (!File.Exists(path))
				{
					Console.WriteLine("not a file: " + path);
					return 1;
				}
			}
			return DiffFiles(args[0], args[1]);
		}

		private static int DiffFiles(string leftPath, string rightPath)
		{
			bool anyBinary = false;
			var encodings = new Encoding[2];
			// Index 0 is the left file and 1 the right; the detected encodings are kept so the
			// lines can be read with them.
			for (int i = 0; i < 2; i++)
			{
				var path = i == 0 ? leftPath : rightPath;
				bool binary = BinaryDetection.IsBinary(path);
				encodings[i] = EncodingsUtils.DetectEncoding(path);
				anyBinary |= binary;
				Console.WriteLine((i == 0 ? "left:  " : "right: ") + path + (binary ? " binary" : " text") + ", " + encodings[i].WebName + ", BOM " + EncodingsUtils.CheckBom(path, encodings[i]));
			}
			// If either side is binary, nothing is diffed and the exit code is still 0.
			if (anyBinary)
			{
				Console.WriteLine("binary files are not line-diffed");
				return 0;
			}

			var left = File.ReadAllLines(leftPath, encodings[0]);
			var right = File.ReadAllLines(rightPath, encodings[1]);
			var rules = new DiffRules();
			var flags = rules.UseThreading ? PerformDiffFlags.UseThreading : PerformDiffFlags.None;
			// Each returned edit addresses the left and right line arrays through
			// LeftIndex/LeftLength and RightIndex/RightLength.
			var edits = new LinesDiffer(DummyTiming.Instance, rules, new LineSimilarityCache(), left, right).Perform(DummyTiming.Instance, null, flags);

			foreach (var edit in edits)
			{
				Console.WriteLine(edit);
				// For a match only the left copy of the lines is printed.
				if (edit.DiffType == SequenceEditType.Match)
				{
					for (int i = 0; i < edit.LeftLength; i++)
						Console.WriteLine("    " + left[edit.LeftIndex + i]);
					continue;
				}
				for (int i = 0; i < edit.LeftLength; i++)
					Console.WriteLine("  - " + left[edit.LeftIndex + i]);
				for (int i = 0; i < edit.RightLength; i++)
					Console.WriteLine("  + " + right[edit.RightIndex + i]);
				// Only Changed edits get an in-line diff, pairing lines by position. For example,
				// 3 left and 2 right lines pair 0 with 0 and 1 with 1, and the third left line
				// gets no in-line diff.
				if (edit.DiffType != SequenceEditType.Changed)
					continue;
				for (int i = 0; i < Math.Min(edit.LeftLength, edit.RightLength); i++)
					PrintInLine(left[edit.LeftIndex + i], right[edit.RightIndex + i]);
			}
			return 0;
		}

		private static void PrintInLine(string left, string right)
		{
			var inLine = FastStringDiffer.Perform(left.AsSpan(), right.AsSpan());
			// The slider is run on the same edit list that is printed below.
			CharacterSlider.Run(left, right, inLine);
			// Trimming is for this header only; the substrings below use the untrimmed strings
			// that the edit indexes refer to.
			Console.WriteLine("    in line: " + left.Trim() + " => " + right.Trim());
			foreach (var change in inLine)
			{
				if (change.DiffType != SequenceEditType.Match)
					Console.WriteLine("      " + change + " \"" + left.Substring(change.LeftIndex, change.LeftLength) + "\" -> \"" + right.Substring(change.RightIndex, change.RightLength) + "\"");
			}
		}

		private static int CompareFolders(string leftPath, string rightPath)
		{
			// Each side's ignore list is null when that folder has no root .gitignore.
			var compare = new FolderCompare<FolderItem>(leftPath, rightPath, ReadIgnores(leftPath), ReadIgnores(rightPath), new Dictionary<ulong, FolderItemDifference>(), 4);
			// The fraction is truncated to a whole percent, so 0.999 prints 99%.
			compare.Run(true, (done, fraction) => Console.WriteLine("progress: " + done + " files, " + (int)(fraction * 100) + "%"));

			foreach (var item in compare.MakeFlatList(true, true))
			{
				Console.WriteLine(item.RelativePath + (item.Ignored ? " (ignored) " : " ") + item.Difference);
				// For items that failed, Comment holds the text to show.
				if (item.Difference == FolderItemDifference.Exception)
					Console.WriteLine("    " + item.Comment);
			}
			return 0;
		}

		private static List<GitIgnoreFile> ReadIgnores(string folder)
		{
			var path = Path.Combine(folder, ".gitignore");
			return File.Exists(path) ? new List<GitIgnoreFile> { GitIgnoreFile.Create(path) } : null;
		}
	}
}
