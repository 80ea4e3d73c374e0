/*
 * Attribute placed on a server-task method or parameter to give it a friendly name: a fallback
 * text, plus an optional resource name to look up. At most one is allowed per target, and derived
 * members don't inherit it.
 */
using System;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.ServerTasks
{
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, AllowMultiple=false, Inherited=false)]
	public sealed class FriendlyNameAttribute : Attribute
	{
		/// <summary>
		/// The private constructor means DefaultValue must always be supplied.
		/// </summary>
		FriendlyNameAttribute()
		{
		}

		public FriendlyNameAttribute(string defaultValue)
		{
			this.DefaultValue = defaultValue;
		}

		public FriendlyNameAttribute(string defaultValue, string resourceName)
		{
			this.DefaultValue = defaultValue;
			this.ResourceName = resourceName;
		}

		/// <summary>
		/// Set only by the constructors; ResourceName stays null when the one-argument constructor
		/// is used.
		/// </summary>
		public string DefaultValue { get; private set; }
		public string ResourceName { get; private set; }
	}
}
