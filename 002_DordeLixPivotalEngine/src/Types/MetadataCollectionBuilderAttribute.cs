using System;

namespace DordeLix.Pivotal.Engine.Types
{
	/// <summary>
	/// 	This attribute marks a class and facilitates compile time checking of the class that it applies to.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public sealed class MetadataCollectionBuilderAttribute : Attribute
	{
		/// <summary>
		/// Marker only. It carries no data, applies once per class and is not inherited.
		/// </summary>
		public MetadataCollectionBuilderAttribute()
		{
		}
	}
}
