/*
 * Describes one edit between a left and a right sequence by its type and by the start index and
 * length on each side. It offers a hash, a readable form and a field copy that subclasses can
 * extend through the virtual methods.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Diagnostics.CodeAnalysis;
using Lidgren.Core;

namespace DiffCore
{
	[DebuggerDisplay("Left: idx {LeftIndex} len {LeftLength}     Right: idx {RightIndex} len {RightLength}     Type: {DiffType}")]
	public class SequenceEdit
	{
		public SequenceEditType DiffType;

		public int LeftIndex;
		public int RightIndex;
		public int LeftLength;
		public int RightLength;

		public virtual ulong GetOldLongHash()
		{
			// DiffType and LeftIndex share the low bits, and each other field is XORed in at its
			// own 16-bit offset. For example, LeftIndex 5 and RightIndex 2 give 5 ^ (2 << 16).
			ulong h = (byte)DiffType;
			h ^= (ulong)LeftIndex;
			h ^= (ulong)RightIndex << 16;
			h ^= (ulong)LeftLength << 32;
			h ^= (ulong)RightLength << 48;
			return h;
		}

		public virtual void AppendLongHash(ref Hasher hasher)
		{
			ulong h = (byte)DiffType;
			h ^= (ulong)LeftIndex;
			h ^= (ulong)RightIndex << 16;
			h ^= (ulong)LeftLength << 32;
			h ^= (ulong)RightLength << 48;
			hasher.Add(h);
		}

		public override string ToString()
		{
			var str = new StringBuilder(40);

			str.Append('[');

			str.Append(DiffType);

			str.Append(" Left ");
			str.Append(LeftIndex);
			// A zero-length side prints only its index. Otherwise the inclusive end is added, so
			// index 3 with length 2 shows 3-4.
			if (LeftLength > 0)
				str.Append("-" + (LeftIndex + LeftLength - 1));

			str.Append(" Right ");
			str.Append(RightIndex);
			if (RightLength > 0)
				str.Append("-" + (RightIndex + RightLength - 1));

			str.Append(']');

			return str.ToString();
		}

		public virtual void CopyTo(SequenceEdit target)
		{
			target.DiffType = DiffType;
			target.LeftIndex = LeftIndex;
			target.RightIndex = RightIndex;
			target.LeftLength = LeftLength;
			target.RightLength = RightLength;
		}
	}
}
