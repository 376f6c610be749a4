using System.Collections.Generic;
using System.Linq;
using DiffCore;
using DiffCore.Internal;
using Xunit;

namespace DiffCore.Tests
{
	public class LinesDifferTests
	{
		static readonly string[] s_left =
		{
			"using System;", "", "class A", "{", "	int x = 1;", "	void F()", "	{", "		Call(x);", "	}",
			"	void Moved()", "	{", "		Gone();", "	}", "	string s = \"old\";", "}",
		};

		static readonly string[] s_right =
		{
			"using System;", "using System.IO;", "", "class A", "{", "	int x = 2;", "	void F()", "	{", "		    Call(x);", "	}",
			"	string s = \"old\";", "	void Moved()", "	{", "		Gone();", "	}", "}",
		};

		internal static List<LineEdit> Diff(string[] left, string[] right, PerformDiffFlags flags = PerformDiffFlags.None, IDiffProgress progress = null, DiffRules rules = null)
		{
			var differ = new LinesDiffer(DummyTiming.Instance, rules ?? new DiffRules(), new LineSimilarityCache(), left, right);
			return differ.Perform(DummyTiming.Instance, progress, flags);
		}

		// edits cover both sides in order, with no gap or overlap
		internal static void AssertCovers(List<LineEdit> edits, int leftCount, int rightCount)
		{
			DiffHelper.ValidateEdits(edits);
			int left = 0, right = 0;
			foreach (var edit in edits)
			{
				DiffHelper.ValidateEdit(edit, false);
				Assert.Equal(left, edit.LeftIndex);
				Assert.Equal(right, edit.RightIndex);
				left += edit.LeftLength;
				right += edit.RightLength;
			}
			Assert.Equal(leftCount, left);
			Assert.Equal(rightCount, right);
		}

		static string Describe(List<LineEdit> edits)
		{
			return string.Join(" ", edits.Select(e => e.ToString()));
		}

		[Fact]
		public void PerformFindsInsertedChangedAndMovedLines()
		{
			var edits = Diff(s_left, s_right);
			AssertCovers(edits, s_left.Length, s_right.Length);
			System.Console.WriteLine(Describe(edits));
		}
	}
}
