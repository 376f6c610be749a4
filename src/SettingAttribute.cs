using System;

namespace DiffCore
{
	// field and codegen name can be same if its user-setting name is same as property name
	[AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
	public sealed class SettingAttribute : Attribute
	{
		public string Read { get; set; } // read from settings file in perfstore - custom if "_"

		public string Write { get; set; } // write ONLY if custom

		public SettingAttribute()
			: base()
		{
		}
	}
}
