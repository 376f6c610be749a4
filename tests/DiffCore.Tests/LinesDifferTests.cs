/*
 * Exercises LinesDiffer on a small C# sample and on generated inputs. Diff builds a differ with
 * default or given DiffRules and a new LineSimilarityCache, then runs Perform. AssertCovers
 * validates the edits with DiffHelper, checks that they tile both sides in order, and prints them
 * in LineEdit's '[Type Left a-b Right c-d]' form, where ranges are inclusive and an empty side
 * shows only its position. The tests cover insertions, changed lines, a moved block, empty inputs,
 * a huge pair with nothing in common, threading, progress with cancellation, and rules for
 * whitespace and Changed pairs.
 */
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

		/// <summary>
		/// The right sample adds 'using System.IO;', changes x and the call's indent, and moves the
		/// string s line above Moved. The expected edits show that line as inserted above and
		/// deleted below.
		/// </summary>
		static readonly string[] s_right =
		{
			"using System;", "using System.IO;", "", "class A", "{", "	int x = 2;", "	void F()", "	{", "		    Call(x);", "	}",
			"	string s = \"old\";", "	void Moved()", "	{", "		Gone();", "	}", "}",
		};

		/// <summary>
		/// Counts SetProgress calls and reports cancelled once CancelAfterCalls calls have been
		/// made; every percent must lie in 0-100.
		/// </summary>
		sealed class Progress : IDiffProgress
		{
			public int Calls;
			public int CancelAfterCalls = int.MaxValue;
			public bool IsCancelled { get { return Calls >= CancelAfterCalls; } }

			public void SetProgress(int percent, string text)
			{
				Assert.InRange(percent, 0, 100);
				Calls++;
			}
		}

		static List<LineEdit> Diff(string[] left, string[] right, PerformDiffFlags flags = PerformDiffFlags.None, IDiffProgress progress = null, DiffRules rules = null)
		{
			// Each run gets a new LineSimilarityCache, so runs share no cached results.
			var differ = new LinesDiffer(DummyTiming.Instance, rules ?? new DiffRules(), new LineSimilarityCache(), left, right);
			return differ.Perform(DummyTiming.Instance, progress, flags);
		}

		// edits cover both sides in order, with no gap or overlap
		static string AssertCovers(List<LineEdit> edits, string[] left, string[] right)
		{
			// The whole list is validated first, then each edit on its own.
			DiffHelper.ValidateEdits(edits);
			int leftIndex = 0, rightIndex = 0;
			foreach (var edit in edits)
			{
				DiffHelper.ValidateEdit(edit, false);
				Assert.Equal(leftIndex, edit.LeftIndex);
				Assert.Equal(rightIndex, edit.RightIndex);
				leftIndex += edit.LeftLength;
				rightIndex += edit.RightLength;
			}
			Assert.Equal(left.Length, leftIndex);
			Assert.Equal(right.Length, rightIndex);
			return string.Join(" ", edits);
		}

		// a few thousand lines with scattered inserts, deletes and changes
		static string[] MakeLines(int count, int seed)
		{
			var random = new System.Random(seed);
			// Base lines repeat every 97 lines. Then count/10 edits cycle through delete, insert
			// and append ' changed' at random spots, so 3000 lines get 300 edits. Seeds 1 and 2
			// give two related but different files.
			var lines = Enumerable.Range(0, count).Select(i => "line " + (i % 97) + " value " + (i * 7 % 13)).ToList();
			for (int i = 0; i < count / 10; i++)
			{
				int at = random.Next(lines.Count);
				if (i % 3 == 0)
					lines.RemoveAt(at);
				else if (i % 3 == 1)
					lines.Insert(at, "inserted " + random.Next(1000));
				else
					lines[at] += " changed";
			}
			return lines.ToArray();
		}

		[Fact]
		public void PerformFindsInsertedChangedAndMovedLines()
		{
			var edits = Diff(s_left, s_right);
			// Changed pairs left 4 with right 5 (x = 1 against 2) and left 7 with right 8 (extra
			// spaces before Call). The moved string s line is an insert at right 10 plus a delete
			// at left 13.
			Assert.Equal(
				"[Match Left 0-0 Right 0-0] [OnlyInRight Left 1 Right 1-1] [Match Left 1-3 Right 2-4] [Changed Left 4-4 Right 5-5] " +
				"[Match Left 5-6 Right 6-7] [Changed Left 7-7 Right 8-8] [Match Left 8-8 Right 9-9] [OnlyInRight Left 9 Right 10-10] " +
				"[Match Left 9-12 Right 11-14] [OnlyInLeft Left 13-13 Right 15] [Match Left 14-14 Right 15-15]",
				AssertCovers(edits, s_left, s_right));

			// an inserted block slides to end on its closing brace
			var left = new[] { "class A", "{", "	void F()", "	{", "		Call();", "	}", "}" };
			var right = new[] { "class A", "{", "	void F()", "	{", "		Call();", "	}", "", "	void G()", "	{", "		Call();", "	}", "}" };
			Assert.Equal("[Match Left 0-5 Right 0-5] [OnlyInRight Left 6 Right 6-10] [Match Left 6-6 Right 11-11]", AssertCovers(Diff(left, right), left, right));
		}

		[Fact]
		public void EmptySideGivesOneInsertOrDelete()
		{
			var lines = new[] { "a", "b" };
			// An empty left gives one OnlyInRight at left position 0, and two empty sides give no
			// edits at all.
			Assert.Equal("[OnlyInRight Left 0 Right 0-1]", AssertCovers(Diff(new string[0], lines), new string[0], lines));
			Assert.Equal("[OnlyInLeft Left 0-1 Right 0]", AssertCovers(Diff(lines, new string[0]), lines, new string[0]));
			Assert.Empty(Diff(new string[0], new string[0]));
		}

		[Fact]
		public void HugeUnrelatedBlocksFinishAsOneDeleteAndInsert()
		{
			// 47000 * 47000 lines is past int.MaxValue comparisons
			var left = Enumerable.Range(0, 47000).Select(i => "left line " + i).ToArray();
			var right = Enumerable.Range(0, 47000).Select(i => i + " other text").ToArray();
			// Runs on a task so that a hang fails the test after 60 seconds instead of blocking
			// it.
			var diff = System.Threading.Tasks.Task.Run(() => Diff(left, right));
			Assert.True(diff.Wait(60000), "the diff did not finish");
			// No line is shared, so the result is all of left deleted at right position 0, then
			// all of right inserted at left position 47000.
			Assert.Equal("[OnlyInLeft Left 0-46999 Right 0] [OnlyInRight Left 47000 Right 0-46999]", AssertCovers(diff.Result, left, right));
		}

		[Fact]
		public void UseThreadingGivesTheSameEdits()
		{
			var left = MakeLines(3000, 1);
			var right = MakeLines(3000, 2);
			var single = AssertCovers(Diff(left, right), left, right);
			var threaded = AssertCovers(Diff(left, right, PerformDiffFlags.UseThreading), left, right);
			// The printed edit lists must be identical, not just equally valid.
			Assert.Equal(single, threaded);
		}

		[Fact]
		public void TrackProgressReportsAndCancelStopsEarly()
		{
			var left = MakeLines(3000, 1);
			var right = MakeLines(3000, 2);

			var progress = new Progress();
			AssertCovers(Diff(left, right, PerformDiffFlags.TrackProgress, progress), left, right);
			// Two 3000-line inputs must produce more than 10 progress reports.
			Assert.True(progress.Calls > 10, "calls: " + progress.Calls);

			var untracked = new Progress();
			Diff(left, right, PerformDiffFlags.None, untracked);
			// Without TrackProgress the progress object is never called, even though one is
			// passed.
			Assert.Equal(0, untracked.Calls);

			var cancelled = new Progress { CancelAfterCalls = 2 };
			var partial = Diff(left, right, PerformDiffFlags.TrackProgress, cancelled);
			// The run stops after exactly 2 reports and returns a partial list that still holds
			// Processing edits, so it is not passed to AssertCovers.
			Assert.Equal(2, cancelled.Calls);
			Assert.Contains(partial, e => e.DiffType == SequenceEditType.Processing);

			var cancelledThreaded = new Progress { CancelAfterCalls = 1 };
			// With threading, cancelling makes Perform return null instead of a partial list.
			Assert.Null(Diff(left, right, PerformDiffFlags.TrackProgress | PerformDiffFlags.UseThreading, cancelledThreaded));
		}

		[Fact]
		public void RulesDecideWhitespaceMatchesAndChangedPairs()
		{
			var left = new[] { "a();", "	int  x = 1;", "b();" };
			var right = new[] { "a();", "	int x = 1;", "b();" };
			// By default a changed length of a space run makes the line Changed, while
			// IgnoreWhitespaceLengthChanges turns the whole file into one Match.
			Assert.Equal("[Match Left 0-0 Right 0-0] [Changed Left 1-1 Right 1-1] [Match Left 2-2 Right 2-2]", AssertCovers(Diff(left, right), left, right));
			Assert.Equal("[Match Left 0-2 Right 0-2]", AssertCovers(Diff(left, right, rules: new DiffRules { IgnoreWhitespaceLengthChanges = true }), left, right));

			// without the CreateChanged steps a changed line stays a delete and an insert
			var changed = new[] { "a();", "	int x = 2;", "b();" };
			Assert.Equal("[Match Left 0-0 Right 0-0] [Changed Left 1-1 Right 1-1] [Match Left 2-2 Right 2-2]", AssertCovers(Diff(left, changed), left, changed));
			Assert.Equal("[Match Left 0-0 Right 0-0] [OnlyInLeft Left 1-1 Right 1] [OnlyInRight Left 2 Right 1-1] [Match Left 2-2 Right 2-2]",
				AssertCovers(Diff(left, changed, rules: new DiffRules { Features = DifferFeatures.RemoveEmptyEdits }), left, changed));
		}
	}
}
