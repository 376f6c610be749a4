/*
 * Unit tests for DiffCore helpers: whitespace-insensitive line hashing, copying DiffRules and
 * hashing its rules, MergeSorter, the fixed-capacity LookupUInt32 table, the per-thread Pool and
 * LineEdit.ConsumeLines.
 */
using System;
using System.Linq;
using DiffCore;
using Xunit;

namespace DiffCore.Tests
{
	public class HelperTests
	{
		/// <summary>
		/// Hashes a line with the default DiffRules delimiters and drops the out value.
		/// </summary>
		static uint Hash(string line)
		{
			return HashHelper.HashIgnoreWhitespace(line.AsSpan(), true, new DiffRules().Delimiters, false, out _);
		}

		[Fact]
		public void HashIgnoreWhitespaceKeepsOnlyWordSeparation()
		{
			// Runs of whitespace collapse, and leading and trailing whitespace vanishes. Spaces
			// next to delimiters such as ( , ) ; do not count, but a space between two word
			// characters does, so 'ab' and 'a b' differ.
			Assert.Equal(Hash("a b"), Hash("  a    b "));
			Assert.Equal(Hash("f(a, b);"), Hash("f( a,b ) ;"));
			Assert.Equal(Hash(""), Hash("   	"));
			Assert.NotEqual(Hash("ab"), Hash("a b"));
			Assert.NotEqual(Hash("f(a, b);"), Hash("f(a, c);"));
			// The string and span overloads of HashExact must agree, and it is exact, so a
			// trailing space changes the hash.
			Assert.Equal(HashHelper.HashExact("line"), HashHelper.HashExact("line".AsSpan()));
			Assert.NotEqual(HashHelper.HashExact("line"), HashHelper.HashExact("line "));
		}

		[Fact]
		public void DiffRulesCopyKeepsTheRulesHash()
		{
			// These non-default settings make the hash differ from that of a fresh DiffRules.
			var rules = new DiffRules { SpacesPerTab = 4, IgnoreAddedBlankLines = true, Delimiters = ",;" };
			var copy = new DiffRules();
			Assert.NotEqual(rules.GetRulesHash(), copy.GetRulesHash());
			rules.CopyTo(copy);
			Assert.Equal(rules.GetRulesHash(), copy.GetRulesHash());
			// Features is part of the hash: clearing UseNodeSliding changes it, which shows that
			// flag is set by default.
			copy.Features &= ~DifferFeatures.UseNodeSliding;
			Assert.NotEqual(rules.GetRulesHash(), copy.GetRulesHash());
		}

		[Fact]
		public void MergeSorterSortsBelowAndAboveInsertionLimit()
		{
			// Lengths 2, 7 and 100 fall on both sides of the sort's insertion limit. Values below
			// 50 give duplicates, and seeding Random with the length makes each run repeatable.
			foreach (int length in new[] { 2, 7, 100 })
			{
				var random = new Random(length);
				var values = Enumerable.Range(0, length).Select(i => random.Next(50)).ToArray();
				var expected = values.OrderBy(v => v).ToArray();
				MergeSorter<int>.Sort(values, (a, b) => a.CompareTo(b));
				Assert.Equal(expected, values);
			}
		}

		[Fact]
		public void LookupUInt32FindsSetValuesAcrossCollisions()
		{
			// Capacity 3 with keys 3 and 6 tests a collision, since 6 lands in the same bucket as
			// 3 when there are 3 buckets.
			var lookup = new LookupUInt32<string>(3);
			Assert.False(lookup.TryGetValue(5, out _));
			lookup.Set(3, "three");
			lookup.Set(3 + 3, "six");   // 3 is a prime bucket count: same bucket
			// Setting an existing key replaces its value, so Count stays at 2.
			lookup.Set(3, "THREE");
			Assert.True(lookup.TryGetValue(3, out var three));
			Assert.Equal("THREE", three);
			Assert.True(lookup.TryGetValue(6, out var six));
			Assert.Equal("six", six);
			Assert.Equal(2, lookup.Count);
			lookup.Set(7, "seven");
			// Key 8 would be a fourth distinct key in a table of capacity 3. xUnit's Throws needs
			// exactly System.Exception, not a subclass.
			Assert.Throws<Exception>(() => lookup.Set(8, "eight"));
			var values = new string[3];
			lookup.CopyValuesToArray(values);
			// Values are copied out in the order their keys were first set.
			Assert.Equal(new[] { "THREE", "six", "seven" }, values);

			// Capacity 0 still gives a working, empty table.
			var empty = new LookupUInt32<int>(0);
			Assert.False(empty.TryGetValue(12345, out _));
		}

		[Fact]
		public void PoolHandsBackReleasedInstances()
		{
			// Released instances are kept per thread and handed back by Acquire on that thread.
			var pool = new Pool<LineEdit>();
			var first = pool.Acquire();
			pool.Release(first);

			// another thread has its own instances
			LineEdit other = null;
			// Acquire on another thread cannot get the instance released on this one.
			var thread = new System.Threading.Thread(() => other = pool.Acquire());
			thread.Start();
			thread.Join();
			Assert.NotSame(first, other);

			// The released instance comes back once, and the next Acquire gives a different one.
			Assert.Same(first, pool.Acquire());
			Assert.NotSame(first, pool.Acquire());
		}

		[Fact]
		public void ConsumeLinesMovesTheSidesTheEditCovers()
		{
			// ConsumeLines(2) moves both starts by 2 and shortens both sides: left 2-6 becomes 4-6
			// and right 3-7 becomes 5-7, as inclusive ranges.
			var match = new LineEdit { DiffType = SequenceEditType.Match, LeftIndex = 2, LeftLength = 5, RightIndex = 3, RightLength = 5 };
			match.ConsumeLines(2);
			Assert.Equal("[Match Left 4-6 Right 5-7]", match.ToString());

			// An OnlyInLeft edit moves only the left side: 2-4 becomes 3-4, while right stays at
			// position 1.
			var onlyInLeft = new LineEdit { DiffType = SequenceEditType.OnlyInLeft, LeftIndex = 2, LeftLength = 3, RightIndex = 1 };
			onlyInLeft.ConsumeLines(1);
			Assert.Equal("[OnlyInLeft Left 3-4 Right 1]", onlyInLeft.ToString());

			// Consuming all 3 right lines leaves an empty right side, printed as its position 4
			// alone.
			var onlyInRight = new LineEdit { DiffType = SequenceEditType.OnlyInRight, LeftIndex = 2, RightIndex = 1, RightLength = 3 };
			onlyInRight.ConsumeLines(3);
			Assert.Equal("[OnlyInRight Left 2 Right 4]", onlyInRight.ToString());
		}
	}
}
