using System;
using System.Runtime.CompilerServices;

namespace Annotations
{
	/// <summary>
	/// Marks the attribute types themselves. The attribute has no members, so it carries no data.
	/// </summary>
	[Marker]
	[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
	internal sealed class ModuleNumberAttribute : Attribute
	{
		public readonly int Number;
		public ModuleNumberAttribute(int number)
		{
			Number = number;
		}
	}
	[Marker]
	internal sealed class MarkerAttribute : Attribute
	{
		public MarkerAttribute()
		{
		}
	}
}
