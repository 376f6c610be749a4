/*
 * Maps uint keys to values in a fixed-capacity hash table with chaining: m_lookup holds each
 * bucket's newest entry index, and entries sit densely in insertion order, linked through Next.
 * Nothing grows or removes, so Set throws once every slot is used.
 */
using Lidgren.Core;
using System;
using System.Runtime.CompilerServices;

namespace DiffCore
{
	public sealed class LookupUInt32<TValue>
	{
		int[] m_lookup;
		Entry[] m_entries;
		int m_count;

		public int Count { get { return m_count; } }

		public LookupUInt32(int capacity)
		{
			capacity = MathUtils.GetPrime(capacity);
			m_lookup = new int[capacity];
			// -1 marks an empty bucket, and every chain walk stops at a negative index.
			m_lookup.Fill(-1);
			m_entries = new Entry[capacity];
		}

		public void CopyValuesToArray(TValue[] into)
		{
			for (int i = 0; i < m_count; i++)
				into[i] = m_entries[i].Value;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetValue(uint key, out TValue value)
		{
			int e = m_lookup[key % m_lookup.Length];
			while (e >= 0)
			{
				if (m_entries[e].Key == key)
				{
					value = m_entries[e].Value;
					return true;
				}
				e = m_entries[e].Next;
			}
			value = default(TValue);
			return false;
		}

		public void Set(uint key, TValue value)
		{
			int targetBucket = (int)(key % m_lookup.Length);
			for (int e = m_lookup[targetBucket]; e >= 0; e = m_entries[e].Next)
			{
				if (m_entries[e].Key == key)
				{
					m_entries[e].Value = value;
					return;
				}
			}

			int index = m_count;
			if (m_count >= m_entries.Length)
				throw new Exception("Lookup too small");

			m_count++;
			var newEntry = new Entry();
			newEntry.Key = key;
			newEntry.Value = value;
			// The new entry becomes the head of its chain, so the bucket points at the latest key.
			newEntry.Next = m_lookup[targetBucket];
			m_entries[index] = newEntry;
			m_lookup[targetBucket] = index;
		}

		struct Entry
		{
			public int Next;
			public uint Key;
			public TValue Value;
		}
	}
}
