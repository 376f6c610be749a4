/*
 * Runs FolderCompare over two sibling folders, L and R, built in a TestFolder, and checks the
 * difference given to each file and folder. Compare passes the same ignore list for both sides, an
 * optional result cache and 4 as the last constructor argument. It runs the compare while counting
 * progress callbacks, then flattens the tree into a dictionary keyed by relative path with '/'
 * separators, so folder keys end in '/'. The tests cover classification, waiting for every file,
 * reusing cached results and gitignore flags.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DiffCore;
using DiffExample;
using Xunit;

namespace DiffCore.Tests
{
	public class FolderCompareTests
	{
		/// <summary>
		/// A null text leaves that side out, which makes a file that exists in only one folder.
		/// </summary>
		static void WriteBoth(TestFolder folder, string relativePath, string left, string right)
		{
			if (left != null)
				folder.Write("L/" + relativePath, left);
			if (right != null)
				folder.Write("R/" + relativePath, right);
		}

		static Dictionary<string, FolderItem> Compare(TestFolder folder, Dictionary<ulong, FolderItemDifference> cache, List<GitIgnoreFile> ignores = null)
		{
			// Interlocked keeps the count exact even if callbacks arrive from more than one
			// thread.
			int progressCalls = 0;
			var compare = new FolderCompare<FolderItem>(Path.Combine(folder.Root, "L"), Path.Combine(folder.Root, "R"), ignores, ignores, cache, 4);
			compare.Run(true, (done, fraction) => { System.Threading.Interlocked.Increment(ref progressCalls); Assert.InRange(fraction, 0f, 1f); });
			Assert.True(progressCalls > 0);
			// Swapping the platform separator for '/' lets the expected keys below hold on every
			// OS.
			return compare.MakeFlatList(true, true).ToDictionary(i => i.RelativePath.Replace(Path.DirectorySeparatorChar, '/'));
		}

		[Fact]
		public void CompareClassifiesFilesAndFolders()
		{
			using (var folder = new TestFolder())
			{
				WriteBoth(folder, "same.txt", "a\nb\n", "a\nb\n");
				// Only the length of a run of spaces differs, so the file is WhitespaceDifferent,
				// not Different.
				WriteBoth(folder, "spaces.txt", "a b\nc\n", "a   b\nc\n");
				// Differing line endings also count as whitespace only.
				WriteBoth(folder, "endings.txt", "a\nb\n", "a\r\nb\r\n");
				WriteBoth(folder, "other.txt", "a\nb\n", "a\nc\n");
				WriteBoth(folder, "left.txt", "left", null);
				WriteBoth(folder, "right.txt", null, "right");
				// The same bytes under a .png name on both sides compare as Identical.
				folder.Write("L/image.png", new byte[] { 0x89, 0x50, 0, 0, 7 });
				folder.Write("R/image.png", new byte[] { 0x89, 0x50, 0, 0, 7 });
				// With no extension, the null bytes make the file binary, and its last byte
				// differs, so it is BinaryDifferent.
				folder.Write("L/blob", new byte[] { 1, 0, 0, 2 });
				folder.Write("R/blob", new byte[] { 1, 0, 0, 3 });
				WriteBoth(folder, "agree/one.txt", "1", "1");
				WriteBoth(folder, "agree/deeper/two.txt", "2", "2 ");
				WriteBoth(folder, "mixed/one.txt", "1", "1");
				WriteBoth(folder, "mixed/two.txt", "2", "3");

				var items = Compare(folder, null);
				// A folder takes its children's difference when they all agree and is Mixed
				// otherwise. agree/deeper/ has one WhitespaceDifferent child, so it is
				// WhitespaceDifferent. agree/ has that plus an Identical file, so it is Mixed.
				var expected = new Dictionary<string, FolderItemDifference>
				{
					{ "same.txt", FolderItemDifference.Identical },
					{ "spaces.txt", FolderItemDifference.WhitespaceDifferent },
					{ "endings.txt", FolderItemDifference.WhitespaceDifferent },
					{ "other.txt", FolderItemDifference.Different },
					{ "left.txt", FolderItemDifference.OnlyInLeft },
					{ "right.txt", FolderItemDifference.OnlyInRight },
					{ "image.png", FolderItemDifference.Identical },
					{ "blob", FolderItemDifference.BinaryDifferent },
					{ "agree/", FolderItemDifference.Mixed },
					{ "agree/one.txt", FolderItemDifference.Identical },
					{ "agree/deeper/", FolderItemDifference.WhitespaceDifferent },
					{ "agree/deeper/two.txt", FolderItemDifference.WhitespaceDifferent },
					{ "mixed/", FolderItemDifference.Mixed },
					{ "mixed/one.txt", FolderItemDifference.Identical },
					{ "mixed/two.txt", FolderItemDifference.Different },
				};
				Assert.Equal(expected.OrderBy(p => p.Key), items.ToDictionary(p => p.Key, p => p.Value.Difference).OrderBy(p => p.Key));
				// An item's Parent is the same instance that appears in the flat list for its
				// folder.
				Assert.Same(items["mixed/"], items["mixed/two.txt"].Parent);
			}
		}

		[Fact]
		public void RunWaitsForEveryFile()
		{
			using (var folder = new TestFolder())
			{
				// Twelve 20000-line files, and every item must read Identical when Compare
				// returns, so each file's result has to be in by then.
				var text = string.Join("\n", Enumerable.Range(0, 20000).Select(i => "line number " + i));
				for (int i = 0; i < 12; i++)
					WriteBoth(folder, i + ".txt", text, text);
				Assert.All(Compare(folder, null).Values, item => Assert.Equal(FolderItemDifference.Identical, item.Difference));
			}
		}

		[Fact]
		public void SecondCompareTakesKnownResultsFromTheCache()
		{
			using (var folder = new TestFolder())
			{
				WriteBoth(folder, "a.txt", "a", "a");
				WriteBoth(folder, "b.txt", "b", "x");
				var cache = new Dictionary<ulong, FolderItemDifference>();
				Compare(folder, cache);
				// One cache entry per compared file: a.txt and b.txt give 2.
				Assert.Equal(2, cache.Count);

				// the files change, but the cache still answers for them
				WriteBoth(folder, "a.txt", "a", "changed");
				var items = Compare(folder, cache);
				Assert.Equal(FolderItemDifference.Identical, items["a.txt"].Difference);
				// Without the cache the same files compare Different, so the Identical above came
				// from the cache.
				Assert.Equal(FolderItemDifference.Different, Compare(folder, null)["a.txt"].Difference);
			}
		}

		[Fact]
		public void GitIgnoreRulesFlagIgnoredItems()
		{
			using (var folder = new TestFolder())
			{
				// The .gitignore sits under L, and Compare passes the same rule list to both
				// sides.
				var gitignore = folder.Write("L/.gitignore", "*.log\n");
				WriteBoth(folder, "app.log", "1", "2");
				WriteBoth(folder, "app.txt", "1", "1");
				var items = Compare(folder, null, new List<GitIgnoreFile> { GitIgnoreFile.Create(gitignore) });
				Assert.True(items["app.log"].Ignored);
				// An ignored item is still compared: app.log is flagged Ignored and keeps its
				// Different result.
				Assert.Equal(FolderItemDifference.Different, items["app.log"].Difference);
				Assert.False(items["app.txt"].Ignored);
				// *.log does not cover .gitignore itself, so it is not ignored.
				Assert.False(items[".gitignore"].Ignored);
			}
		}
	}
}
