using System;

namespace DordeLix.Pivotal.Engine.Server
{

	/// <summary>
	/// Marks a method as a server extension method.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
	public sealed class ServerExtensionMethodAttribute : Attribute
	{
		private bool m_requiresTransaction;

		public ServerExtensionMethodAttribute()
		{
			// A transaction is required by default, so an extension must set this to false
			// explicitly to run without one.
			m_requiresTransaction = true;
		}

		/// <summary>
		/// Indicates whether a transaction is required to call this method.
		/// </summary>
		public bool RequiresTransaction
		{
			get { return m_requiresTransaction; }
			set { m_requiresTransaction = value; }
		}
	}
}
