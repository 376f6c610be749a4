/*
 * Appends each line to s_log, only in builds that define DEVMODE.
 */
using System.Diagnostics;

namespace DiffCore
{
	public static class DevLog
	{
		[Conditional("DEVMODE")]
		public static void WriteLine(string str)
		{
			s_log += str + System.Environment.NewLine;
		}

		public static string s_log = "";
	}
}
