using System;
using System.IO;
using Lidgren.Core;
using DotNet.Globbing;

namespace DiffCore
{
	/// <summary>
	/// Rules of one ignore file, matched against paths under that file's folder. All comparisons
	/// are ordinal and case-sensitive.
	/// </summary>
	public class GitIgnoreFile
	{
		enum GitMatchType
		{
			/// <summary>
			/// Any match
			/// </summary>
			Any,

			/// <summary>
			/// Match file or directory exactly, no wildcards
			/// </summary>
			ExactMatch,

			/// <summary>
			/// Match file or directory: [pattern]*
			/// </summary>
			MatchStart,

			/// <summary>
			/// Match file: *[pattern]
			/// </summary>
			MatchEnd,

			/// <summary>
			/// Match anywhere in relative base path
			/// </summary>
			MatchAnywhere,

			/// <summary>
			/// GLOB expression
			/// </summary>
			Glob
		}

		struct GitRule
		{
			public bool IsNegate;
			public bool IsRooted;

			public GitMatchType DirType;
			public string DirPattern;
			public Glob DirGlob;

			public GitMatchType FileType;
			public string FilePattern;
			public Glob FileGlob;
		}

		ArrList<GitRule> m_rules;
		string m_basePath;

		public static GitIgnoreFile Create(string filename)
		{
			GitIgnoreFile retval = new GitIgnoreFile();

			ArrList<GitRule> rules = new ArrList<GitRule>(32, 1000000);

			var basePath = System.IO.Path.GetDirectoryName(filename);
			basePath = System.IO.Path.GetFullPath(basePath); // resolve relative or unc references
			// Rules and paths are compared with '/' separators only.
			basePath = basePath.Replace('\\', '/');

			using (var liner = new LinesReader(filename, 65536))
			{
				while (liner.ReadLine(out var text))
				{
					text = text.Trim();
					if (text.Length <= 0 || text[0] == '#')
						continue;

					bool isNegation = false;
					if (text[0] == '!')
					{
						isNegation = true;
						text = text.Slice(1);
					}

					if (text.Length < 1)
						continue;

					ReadOnlySpan<char> filePart = default;
					ReadOnlySpan<char> dirPart = default;
					int idx = text.LastIndexOf('/');
					if (idx == -1)
					{
						filePart = text;
					}
					else
					{
						filePart = text.Slice(idx + 1);
						dirPart = text.Slice(0, idx);
					}

					var rule = new GitRule();
					rule.IsNegate = isNegation;
					rule.IsRooted = idx == 0; // "/name": only the entry at the .gitignore's folder, the empty folder part is no any-folder rule
					MakeFileMatch(filePart, out rule.FileType, out rule.FilePattern, out rule.FileGlob);
					MakeDirMatch(basePath, dirPart, out rule.DirType, out rule.DirPattern, out rule.DirGlob);
					rules.Add(rule);
				}
			}

			retval.m_basePath = basePath;
			retval.m_rules = rules;
			return retval;
		}

		/// <summary>
		/// True if the file at path is ignored by these rules; a later matching rule wins
		/// </summary>
		public bool IsMatch(string path)
		{
			var fullPath = System.IO.Path.GetFullPath(path).Replace('\\', '/');
			// Paths outside this file's folder are never ignored by it.
			if (!fullPath.StartsWith(m_basePath + "/", StringComparison.Ordinal))
				return false;

			// split the path relative to the .gitignore into folder part ("" or "a/b/") and name
			var relativePath = fullPath.Substring(m_basePath.Length + 1);
			int nameStart = relativePath.LastIndexOf('/') + 1;
			var folder = relativePath.Substring(0, nameStart);
			var name = relativePath.Substring(nameStart);

			// the folder part as each dir match type holds it: MatchStart the full base path, MatchAnywhere "/dir/", a glob relative
			var fullFolder = fullPath.Substring(0, fullPath.Length - name.Length);
			// Example: "a/b/c.txt" gives folder "a/b/", name "c.txt", rootedFolder "/a/b/",
			// globFolder "a/b" and folderNames [a, b].
			var rootedFolder = "/" + folder;
			var globFolder = folder.TrimEnd('/');
			var folderNames = folder.Split('/', StringSplitOptions.RemoveEmptyEntries);

			bool ignored = false;
			for (int i = 0; i < m_rules.Count; i++)
			{
				var rule = m_rules[i];
				var dirText = rule.DirType == GitMatchType.MatchStart ? fullFolder : (rule.DirType == GitMatchType.Glob ? globFolder : rootedFolder);
				// A later matching rule overrides earlier ones, and a negated rule un-ignores.
				if (IsPatternMatch(rule.DirType, rule.DirPattern, rule.DirGlob, dirText) && IsFileMatch(rule, name, folderNames))
					ignored = !rule.IsNegate;
			}
			return ignored;
		}

		private static bool IsFileMatch(GitRule rule, string name, string[] folderNames)
		{
			// A rooted rule tests the top-level name only: the first folder, or the file itself
			// when it sits at the top.
			if (rule.IsRooted)
				return IsPatternMatch(rule.FileType, rule.FilePattern, rule.FileGlob, folderNames.Length == 0 ? name : folderNames[0]);

			if (IsPatternMatch(rule.FileType, rule.FilePattern, rule.FileGlob, name))
				return true;

			// a pattern without a slash also matches a folder name, and with it all inside
			if (rule.DirType == GitMatchType.Any)
				foreach (var folderName in folderNames)
					if (IsPatternMatch(rule.FileType, rule.FilePattern, rule.FileGlob, folderName))
						return true;
			return false;
		}

		private static bool IsPatternMatch(GitMatchType matchType, string pattern, Glob glob, string text)
		{
			switch (matchType)
			{
				case GitMatchType.ExactMatch:
					return text == pattern;
				case GitMatchType.MatchStart:
					return text.StartsWith(pattern, StringComparison.Ordinal);
				case GitMatchType.MatchEnd:
					return text.EndsWith(pattern, StringComparison.Ordinal);
				case GitMatchType.MatchAnywhere:
					return text.Contains(pattern, StringComparison.Ordinal);
				case GitMatchType.Glob:
					return glob.IsMatch(text);
				default:
					return true;
			}
		}

		private static void MakeFileMatch(ReadOnlySpan<char> filePart, out GitMatchType matchType, out string matchPattern, out Glob matchGlob)
		{
			matchType = GitMatchType.Any;
			matchPattern = "";
			matchGlob = null;

			// Cases handled below: "foo" is Exact; "*.cs" is MatchEnd ".cs"; "build*" is
			// MatchStart "build"; any other wildcard use is Glob.
			if (filePart.Length < 1 || filePart.SequenceEqual("*".AsSpan()) || filePart.SequenceEqual("**".AsSpan()))
			{
				// * works like ** as in any match, but if we have a directory that counts too
				return;
			}

			if (filePart.IndexOfAny("*[?".AsSpan()) == -1)
			{
				matchType = GitMatchType.ExactMatch;
				matchPattern = filePart.ToString();
				return;
			}

			if (filePart.Length > 1)
			{
				if (filePart[0] == '*')
				{
					if (filePart.Slice(1).IndexOfAny("*[?".AsSpan()) == -1)
					{
						matchType = GitMatchType.MatchEnd;
						matchPattern = filePart.Slice(1).ToString();
						return;
					}
				}

				var match = filePart.Slice(0, filePart.Length - 1);
				if (filePart[filePart.Length - 1] == '*')
				{
					if (match.IndexOfAny("*[?".AsSpan()) == -1)
					{
						matchType = GitMatchType.MatchStart;
						matchPattern = match.ToString();
						return;
					}
				}
			}

			matchType = GitMatchType.Glob;
			matchPattern = filePart.ToString();
			matchGlob = Glob.Parse(matchPattern);
		}

		private static void MakeDirMatch(string basePath, ReadOnlySpan<char> dirPart, out GitMatchType matchType, out string matchPattern, out Glob matchGlob)
		{
			matchType = GitMatchType.Any;
			matchPattern = "";
			matchGlob = null;

			if (dirPart.Length < 1 || dirPart.SequenceEqual("*".AsSpan()) || dirPart.SequenceEqual("**".AsSpan()))
			{
				// * works like ** as in any match, but if we have a directory that counts too
				return;
			}

			if (dirPart.EndsWith("/**".AsSpan()))
				dirPart = dirPart.Slice(0, dirPart.Length - 3);

			if (dirPart.IndexOfAny("*[?".AsSpan()) == -1)
			{
				// chop down paths to minimum paths...
				var firstSlash = dirPart.IndexOf('/');
				// A slash inside the dir part anchors it at the ignore file's folder: "src/gen"
				// becomes "<base>/src/gen/". A single name "gen" becomes "/gen/", which is found
				// at any depth because rootedFolder starts and ends with '/'.
				if (firstSlash != dirPart.Length - 1 && firstSlash != -1)
				{
					matchType = GitMatchType.MatchStart;
					matchPattern = basePath + "/" + dirPart.TrimStart('/').ToString() + "/";
					return;
				}
				else
				{
					matchType = GitMatchType.MatchAnywhere;
					matchPattern = "/" + dirPart.ToString() + "/";
					return;
				}
			}

			matchType = GitMatchType.Glob;
			matchPattern = dirPart.ToString();
			matchGlob = Glob.Parse(matchPattern);
		}
	}
}
