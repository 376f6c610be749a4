// Replacement for Lidgren.Core's BitUtils, written from DiffCore's calls; not the original library.
using System.Numerics;

namespace Lidgren.Core
{
	public static class BitUtils
	{
		public static int CountSetBits(uint value)
		{
			return BitOperations.PopCount(value);
		}
	}
}
