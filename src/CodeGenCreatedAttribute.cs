/*
 * Marker attribute for properties; carries no data.
 */
using System;

namespace DiffCore
{
	[AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
	public sealed class CodeGenCreatedAttribute : Attribute
	{
		public CodeGenCreatedAttribute()
		{
		}
	}
}
