// Replacement for Lidgren.Core's Hasher, written from DiffCore's calls; not the original library.
using System;
using System.Numerics;

namespace Lidgren.Core
{
	/// <summary>
	/// Incremental 64 bit mixing hash, finalized to 32 bits; new Hasher() starts from seed 0
	/// </summary>
	public struct Hasher
	{
		private const ulong Prime1 = 0x9E3779B185EBCA87uL;
		private const ulong Prime2 = 0xC2B2AE3D27D4EB4FuL;
		private const ulong DefaultSeed = 0x27D4EB2F165667C5uL;

		private ulong m_state;
		private ulong m_count;

		public static Hasher Create()
		{
			var retval = new Hasher();
			retval.Reset(DefaultSeed);
			return retval;
		}

		public void Reset(ulong seed)
		{
			m_state = seed;
			m_count = 0;
		}

		public void Add(ulong value)
		{
			m_state = BitOperations.RotateLeft(m_state ^ (value * Prime2), 31) * Prime1;
			m_count++;
		}

		public void Add(bool value) { Add(value ? 1uL : 0uL); }
		public void Add(byte value) { Add((ulong)value); }
		public void Add(ushort value) { Add((ulong)value); }
		public void Add(uint value) { Add((ulong)value); }

		public void Add(string value)
		{
			Add(value.AsSpan());
		}

		public void Add(ReadOnlySpan<char> value)
		{
			for (int i = 0; i < value.Length; i++)
				Add((ulong)value[i]);
		}

		public uint Finalize32()
		{
			ulong h = m_state ^ (m_count * Prime2);
			h ^= h >> 33;
			h *= 0xFF51AFD7ED558CCDuL;
			h ^= h >> 33;
			h *= 0xC4CEB9FE1A85EC53uL;
			h ^= h >> 33;
			return (uint)h ^ (uint)(h >> 32);
		}
	}
}
