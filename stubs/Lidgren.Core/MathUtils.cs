// Replacement for Lidgren.Core's MathUtils, written from DiffCore's calls; not the original library.
using System;

namespace Lidgren.Core
{
	public static class MathUtils
	{
		/// <summary>
		/// Returns the smallest prime at least as large as value, never below 2
		/// </summary>
		public static int GetPrime(int value)
		{
			for (int candidate = Math.Max(2, value); ; candidate++)
				if (IsPrime(candidate))
					return candidate;
		}

		private static bool IsPrime(int value)
		{
			if (value < 4)
				return value >= 2;
			if (value % 2 == 0)
				return false;
			for (int divisor = 3; (long)divisor * divisor <= value; divisor += 2)
				if (value % divisor == 0)
					return false;
			return true;
		}

		public static int Min(int a, int b) { return a < b ? a : b; }
		public static float Min(float a, float b) { return a < b ? a : b; }
		public static int Max(int a, int b) { return a > b ? a : b; }
		public static int Abs(int value) { return value < 0 ? -value : value; }
		public static float Abs(float value) { return value < 0.0f ? -value : value; }

		public static int Clamp(int value, int min, int max)
		{
			return value < min ? min : (value > max ? max : value);
		}
	}
}
