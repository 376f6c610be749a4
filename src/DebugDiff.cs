/*
 * Console tracing for diff runs, compiled in only in DEBUG builds. Clear sets the shared
 * PerformDebugDiffing flag and prints a separator. WriteLine prints only while that flag is set,
 * so Clear must run first.
 */
using System;
using System.Diagnostics;

namespace DiffCore
{
	public static class DebugDiff
	{
		public static bool PerformDebugDiffing;

		[Conditional("DEBUG")]
		public static void Clear(bool enableDebugDiffing)
		{
			PerformDebugDiffing = enableDebugDiffing;
			if(!enableDebugDiffing)
				return;
			Console.WriteLine("---------------------------------------------");
			Console.WriteLine("----------------- New diff ------------------");
			Console.WriteLine("---------------------------------------------");
		}

		[Conditional("DEBUG")]
		public static void WriteLine(string str)
		{
			if (!PerformDebugDiffing)
				return;
			Console.WriteLine(str);
		}
	}
}
