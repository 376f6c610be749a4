/*
 * Compares lines of text for a sequence diff by using precomputed per-line hashes and a shared
 * similarity cache. Each similarity query looks up both lines' hashes, asks the cache for a stored
 * score keyed by that hash pair, and only on a miss hands the strings to the cache's slower
 * comparison. Exact-equality checks compare the hashes alone. The left and right hash arrays are
 * read through fixed offsets, so the arrays must cover offset plus every line index.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Lidgren.Core;

namespace DiffCore
{
    public sealed class SimilarDiffer : SequenceDiffer<string, SequenceEdit>
    {
        private static readonly DiffRules s_similarRules = new DiffRules
        {
            StringDiffMode = InLineDiffMode.CharacterFull,

            Features = DifferFeatures.RemoveEmptyEdits,

            IgnoreAddedBlankLines = true,
            IgnoreWhitespaceLengthChanges = true,
            Delimiters = ",.|;:!#\"()[]{}*/\\<>=+-",
        };

        private readonly uint[] m_exactLeftHashes;
        private readonly uint[] m_exactRightHashes;

        private readonly int m_leftHashesOffset;
        private readonly int m_rightHashesOffset;

        /// <summary>
        /// Shared by all three similarity queries, so results for a hash pair found in one query
        /// are reachable from the others.
        /// </summary>
        private LineSimilarityCache m_similarityCache;

        public SimilarDiffer(
            TimingBase timing,
            DiffRules rules,
            LineSimilarityCache cache,
            string[] left,
            string[] right,
            uint[] exactLeftHashes,
            int leftHashesOffset,
            uint[] exactRightHashes,
            int rightHashesOffset,
            float lcsEqualityThreshold) : base(timing, rules, left, right)
        {
            m_similarityCache = cache;
            m_exactLeftHashes = exactLeftHashes;
            m_exactRightHashes = exactRightHashes;
            m_leftHashesOffset = leftHashesOffset;
            m_rightHashesOffset = rightHashesOffset;
            m_lcsEqualityThreshold = lcsEqualityThreshold;

            // This results in much faster searches
            m_lcsMaxComparisons = 1600;
            // Kept as the square root of m_lcsMaxComparisons (40 × 40 = 1600); change both
            // together.
            m_lcsMaxComparisonsSqrt = 40;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override float IsLeftRightSimilar(int leftIndex, int rightIndex)
        {
            // The cache's fast path sees only the two hashes, while the slow path also gets the
            // strings to compute a score on a miss.
            uint leftHash = m_exactLeftHashes[m_leftHashesOffset + leftIndex];
            uint rightHash = m_exactRightHashes[m_rightHashesOffset + rightIndex];

            if (m_similarityCache.TryGetSimilarityFast(leftHash, rightHash, out float similarity))
                return similarity;

            return m_similarityCache.GetSimilaritySlow(m_left[leftIndex], m_right[rightIndex], leftHash, rightHash);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override float IsLeftEqualIgnoreWhitespace(int leftIndex1, int leftIndex2)
        {
            // Same lookup as the left-right query, but both lines come from the left side through
            // the same cache.
            uint hash1 = m_exactLeftHashes[m_leftHashesOffset + leftIndex1];
            uint hash2 = m_exactLeftHashes[m_leftHashesOffset + leftIndex2];

            if (m_similarityCache.TryGetSimilarityFast(hash1, hash2, out float similarity))
                return similarity;

            return m_similarityCache.GetSimilaritySlow(m_left[leftIndex1], m_left[leftIndex2], hash1, hash2);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override bool IsLeftExactlyEqual(int leftIndex1, int leftIndex2)
        {
            // Equal hashes count as equal lines; the strings themselves are not compared.
            return m_exactLeftHashes[m_leftHashesOffset + leftIndex1] == m_exactLeftHashes[m_leftHashesOffset + leftIndex2];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override float IsRightEqual(int rightIndex1, int rightIndex2)
        {
            // Right-side counterpart of the left-only query, reading both hashes through
            // m_rightHashesOffset.
            uint hash1 = m_exactRightHashes[m_rightHashesOffset + rightIndex1];
            uint hash2 = m_exactRightHashes[m_rightHashesOffset + rightIndex2];

            if (m_similarityCache.TryGetSimilarityFast(hash1, hash2, out float similarity))
                return similarity;

            return m_similarityCache.GetSimilaritySlow(m_right[rightIndex1], m_right[rightIndex2], hash1, hash2);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override bool IsRightExactlyEqual(int rightIndex1, int rightIndex2)
        {
            return m_exactRightHashes[m_rightHashesOffset + rightIndex1] == m_exactRightHashes[m_rightHashesOffset + rightIndex2];
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override List<SequenceEdit> MergeChange(
            TimingBase timing,
            IDiffProgress progress,
            DiffRules similarDifferRules,
            SequenceEdit onlyInLeft,
            SequenceEdit onlyInRight,
            float threshold)
        {
            return null;
        }
    }
}
