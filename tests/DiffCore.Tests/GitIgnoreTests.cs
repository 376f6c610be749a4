using System.IO;
using DiffCore;
using Xunit;

namespace DiffCore.Tests
{
	public class GitIgnoreTests
	{
		/// <summary>
		/// Joins the relative path onto the folder root so IsMatch always gets a full path, and the
		/// failure message names the path and the expected outcome.
		/// </summary>
		static void AssertMatches(TestFolder folder, GitIgnoreFile ignore, string relativePath, bool expected)
		{
			Assert.True(expected == ignore.IsMatch(Path.Combine(folder.Root, relativePath)), relativePath + " should be " + (expected ? "ignored" : "kept"));
		}

		[Fact]
		public void IsMatchAppliesTheRules()
		{
			using (var folder = new TestFolder())
			{
				var ignore = GitIgnoreFile.Create(folder.Write(".gitignore",
					"# comment\n\n*.log\n!keep.log\nbuild/\nbin\ndocs/api/*.md\ntemp*\n**/gen/*.cs\n"));

				AssertMatches(folder, ignore, "app.log", true);
				AssertMatches(folder, ignore, "sub/deep/app.log", true);
				AssertMatches(folder, ignore, "keep.log", false);
				AssertMatches(folder, ignore, "build/out.txt", true);
				AssertMatches(folder, ignore, "src/build/out.txt", true);
				// build/ covers paths under build at any depth, but the bare path build with
				// nothing below it is kept.
				AssertMatches(folder, ignore, "build", false);
				AssertMatches(folder, ignore, "bin", true);
				AssertMatches(folder, ignore, "bin/lib.dll.txt", true);
				AssertMatches(folder, ignore, "src/bin/x.txt", true);
				// bin must match a whole path item, so binary.txt is kept even though it starts
				// with bin.
				AssertMatches(folder, ignore, "binary.txt", false);
				AssertMatches(folder, ignore, "docs/api/index.md", true);
				AssertMatches(folder, ignore, "docs/api/index.txt", false);
				AssertMatches(folder, ignore, "docs/index.md", false);
				AssertMatches(folder, ignore, "temp1.txt", true);
				AssertMatches(folder, ignore, "src/gen/code.cs", true);
				AssertMatches(folder, ignore, "gen/code.cs", true);
				AssertMatches(folder, ignore, "src/gen/code.txt", false);
				AssertMatches(folder, ignore, "src/code.cs", false);
				// A comment line is not a rule, so even a file literally named '# comment' is
				// kept.
				AssertMatches(folder, ignore, "# comment", false);

				// outside the .gitignore's folder nothing matches
				Assert.False(ignore.IsMatch(Path.Combine(Path.GetTempPath(), "app.log")));
			}
		}

		[Fact]
		public void LeadingSlashAnchorsToTheGitIgnoreFolder()
		{
			using (var folder = new TestFolder())
			{
				var ignore = GitIgnoreFile.Create(folder.Write(".gitignore", "/docs/api/*.md\n/out/\n/foo\n"));
				AssertMatches(folder, ignore, "docs/api/index.md", true);
				AssertMatches(folder, ignore, "sub/docs/api/index.md", false);
				// Folder names must match whole: apis is not api.
				AssertMatches(folder, ignore, "docs/apis/index.md", false);
				AssertMatches(folder, ignore, "out/a.txt", true);
				AssertMatches(folder, ignore, "src/out/a.txt", false);
				AssertMatches(folder, ignore, "foo", true);
				// /foo without a trailing slash also covers what lies under foo.
				AssertMatches(folder, ignore, "foo/a.txt", true);
				AssertMatches(folder, ignore, "sub/foo", false);
				AssertMatches(folder, ignore, "sub/foo/a.txt", false);
			}
		}

		[Fact]
		public void LaterRuleWins()
		{
			using (var folder = new TestFolder())
			{
				// !keep.log comes first, so the later *.log ignores keep.log again.
				var ignore = GitIgnoreFile.Create(folder.Write(".gitignore", "!keep.log\n*.log\n"));
				AssertMatches(folder, ignore, "keep.log", true);
			}
		}
	}
}
