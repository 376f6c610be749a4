// Replacement for Lidgren.Core's CoreException, written from DiffCore's calls; not the original library.
using System;
using System.Diagnostics.CodeAnalysis;

namespace Lidgren.Core
{
	public class CoreException : Exception
	{
		public CoreException(string message) : base(message)
		{
		}

		[DoesNotReturn]
		public static void Throw(string message)
		{
			throw new CoreException(message);
		}
	}
}
