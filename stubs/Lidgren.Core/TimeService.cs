// Replacement for Lidgren.Core's TimeService, written from DiffCore's calls; not the original library.
using System.Diagnostics;

namespace Lidgren.Core
{
	public static class TimeService
	{
		/// <summary>
		/// Monotonic wall clock in seconds
		/// </summary>
		public static double Wall
		{
			get { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; }
		}
	}
}
