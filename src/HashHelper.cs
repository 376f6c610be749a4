/*
 * Hash helpers for text compares: fixed mixing functions for combining integer values, an exact
 * string hash, and a line hash that ignores leading and trailing whitespace. For each character,
 * the line hash decides from a small transition table whether to feed a space and the character
 * itself to the hasher.
 */
using System;
using Lidgren.Core;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

namespace DiffCore
{
    public static class HashHelper
    {
        /// <summary>
        /// Only the low 32 bits of each input are used; the first mix fills the low half of the
        /// result and the second mix the high half.
        /// </summary>
        public static ulong OldMurmur2(ulong one, ulong two)
        {
            uint first, second;

            // old murmur2-taste magic

            second = ((uint)two) * 0x5bd1e995;
            second ^= second >> 24;
            second *= 0x5bd1e995;

            first = ((uint)one) * 0x5bd1e995;
            first ^= second;
            first ^= first >> 13;
            first *= 0x5bd1e995;
            first ^= first >> 15;

            second = ((uint)two) * 0x5bd1e995;
            second ^= second >> 24;
            second *= 0x5bd1e995;

            uint fsec = ((uint)one) * 0x5bd1e995;
            fsec ^= second;
            fsec ^= fsec >> 13;
            fsec *= 0x5bd1e995;
            fsec ^= fsec >> 15;

            return ((ulong)first) | (((ulong)fsec) << 32);
        }

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static uint HashFour32(uint one, uint two, uint three, uint four)
		{
			one *= 0x5bd1e995;
			one ^= one >> 24;
			one *= 0x5bd1e995;

			uint h = 0x92cf5c97 ^ one; // starting constant

			two *= 0x5bd1e995;
			two ^= two >> 24;
			two *= 0x5bd1e995;
			h *= 0x5bd1e995;
			h ^= two;

			three *= 0x5bd1e995;
			three ^= three >> 24;
			three *= 0x5bd1e995;
			h *= 0x5bd1e995;
			h ^= three;

			four *= 0x5bd1e995;
			four ^= four >> 24;
			four *= 0x5bd1e995;
			h *= 0x5bd1e995;
			h ^= four;

			h ^= h >> 13;
			h *= 0x5bd1e995;
			h ^= h >> 15;

			return h;
		}

		/// <summary>
		/// Static field initializers run in textual order before first use, so these hold the exact
		/// hashes of a single space and of a newline.
		/// </summary>
		static readonly uint SpaceHashed = HashExact(" ");
		public static readonly uint HashExactNewline = HashExact("\n");

		// note: not the same as HashIgnoreWhitespace
		public static uint HashExact(ReadOnlySpan<char> str)
        {
            // Empty input returns 0 without hashing; the string overload also maps null to 0.
            if (str.Length == 0)
                return 0;
            var hasher = Hasher.Create();
            hasher.Add(str);
            return hasher.Finalize32();
        }

        // note: not the same as HashIgnoreWhitespace
        public static uint HashExact(string str)
        {
            if (str == null || str.Length == 0)
                return 0;
            var hasher = Hasher.Create();
            hasher.Add(str);
            return hasher.Finalize32();
        }

        // full string already made
        public static uint HashIgnoreWhitespace(in ReadOnlySpan<char> str, bool poolWhiteSpaceOnly, string delimiters, bool calcLinesDiffHash, out uint linesDiffHash)
        {
            // With pooling, empty input hashes the same as a line of only whitespace, so empty and
            // blank lines compare equal.
            if (str.Length == 0)
            {
                // no content? im considered whitespace or empty, return that as hash
                if (poolWhiteSpaceOnly)
                {
                    linesDiffHash = HashHelper.SpaceHashed;
                    return HashHelper.SpaceHashed; // empty is considered "space"
                }
                else
                {
                    linesDiffHash = 0;
                    return 0;
                }
            }

            // first pass; move left and right to figure the range we must "hash" or check for delimters and whitespaces
            int mustStartAt = 0;
            // fast forward past whitespace at the start of the string
            for (; mustStartAt < str.Length && char.IsWhiteSpace(str[mustStartAt]); mustStartAt++) ;

            int mustEndBefore = str.Length;
            // fast backwards past whitespace at the end of the string
            for (; mustEndBefore >= mustStartAt && char.IsWhiteSpace(str[mustEndBefore - 1]); mustEndBefore--) ;

            // For an all-whitespace line, pooling gives blank lines of any length the shared
            // SpaceHashed value; without pooling the raw characters are hashed, so "  " and " "
            // differ.
            if (mustEndBefore <= mustStartAt) // all whitespaces
            {
                if (poolWhiteSpaceOnly)
                {
                    linesDiffHash = HashHelper.SpaceHashed;
                    return HashHelper.SpaceHashed; // all whitespace: pool hash
                }

                // quite rare, dont optimize with PoolExact
                Hasher h = Hasher.Create();
                h.Add(str);
                linesDiffHash = h.Finalize32();
                return linesDiffHash;
            }

            // doneCalcHashAt skips leading delimiter characters and marks where the second hash
            // may start.
            int doneCalcHashAt = mustStartAt;
            for (; doneCalcHashAt < mustEndBefore && delimiters.IndexOf(str[doneCalcHashAt]) != -1; doneCalcHashAt++) ;

            // fewer than 8 characters after the leading delimiters: use the whole range
            if (mustEndBefore - doneCalcHashAt < 8)
                doneCalcHashAt = mustStartAt;

            // second pass; hash the non-whitespaces
            int state = 0;
            Hasher hasher = Hasher.Create();
            for (int i = mustStartAt; i < mustEndBefore; i++)
            {
                char t = str[i];
                var b = char.IsWhiteSpace(t) ? 1 : (delimiters.IndexOf(t) == -1 ? 2 : 0);

                // Each character is classed as 0 for a delimiter, 1 for whitespace or 2 otherwise.
                // The previous and current class pick a two-bit slot in the table; the slot's low
                // bit adds a space and its high bit adds the character. For example, previous 2
                // and current 1 give slot offset (2 | 1<<2)*2 = 12.
                var transitionShift = ((state | b << 2) * 2);
                state = b;

                if (((0b10_10_11_00_01_00_01_00_11_10_11) >> transitionShift & 1) != 0)
                    hasher.Add((ushort)' ');
                if (((0b10_10_11_00_01_00_01_00_11_10_11) >> transitionShift+1 & 1) != 0)
                    hasher.Add((ushort)t);
            }

            var normalizedHash = hasher.Finalize32();
            // The second hash repeats the same pass starting at doneCalcHashAt, only when it is
            // asked for and leading delimiters were skipped; otherwise linesDiffHash equals the
            // normalized hash.
            if (mustStartAt == doneCalcHashAt || calcLinesDiffHash== false)
            {
                linesDiffHash = normalizedHash;
            }
            else
            {
                hasher.Reset(0xc6a4a7935bd1e995uL);

                state = 0;
                for (int i = doneCalcHashAt; i < mustEndBefore; i++)
                {
                    char t = str[i];
                    var b = char.IsWhiteSpace(t) ? 1 : (delimiters.IndexOf(t) == -1 ? 2 : 0);

                    var transitionShift = ((state | b << 2) * 2);
                    state = b;

                    if (((0b10_10_11_00_01_00_01_00_11_10_11) >> transitionShift & 1) != 0)
                        hasher.Add((ushort)' ');
                    if (((0b10_10_11_00_01_00_01_00_11_10_11) >> transitionShift + 1 & 1) != 0)
                        hasher.Add((ushort)t);
                }

                linesDiffHash = hasher.Finalize32();
            }

            return normalizedHash;
        }
    }
}
