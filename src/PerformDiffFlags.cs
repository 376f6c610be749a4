/*
 * Combinable options for a diff run: threading, progress reporting, both or neither.
 */
using System;

namespace DiffCore
{
	[Flags]
	public enum PerformDiffFlags
	{
		None = 0,
		UseThreading = 1 << 0,
		TrackProgress = 1 << 1
	}
}
