/*
 * Marker attribute for classes and structs; carries no data.
 */
using System;

namespace DiffCore
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false, AllowMultiple = false)]
	public sealed class CodeGenAttribute : Attribute
	{
		public CodeGenAttribute()
		{
		}
	}
}
