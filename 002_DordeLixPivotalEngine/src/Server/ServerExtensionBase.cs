using System;

namespace DordeLix.Pivotal.Engine.Server
{
	/// <summary>
	/// Base class that should be used when implementing a server extension class.
	/// </summary>
	/// <remarks>
	/// An instance of a class that derives from this class is expected to be used
	/// to implement a single server extension method invocation; code in the extension uses
	/// instance methods and properties to access various functionality.
	/// </remarks>
	public abstract class ServerExtensionBase : IDisposable
	{
		//=========================================================================
		//  PRIVATE MEMBERS
		//=========================================================================

		private SystemServer m_system;

		//=========================================================================
		//  PROTECTED MEMBERS
		//=========================================================================

		/// <summary>
		/// Initializes an instance of this class.
		/// </summary>
		protected ServerExtensionBase()
		{
		}

		//=========================================================================
		//  INTERNAL MEMBERS
		//=========================================================================

		internal void SetSystem(SystemServer system)
		{
			// This is internal so that only this assembly can attach the system object. Until it
			// is called, the SystemServer property returns null.
			m_system = system;
		}

		//=========================================================================
		//  PROTECTED PROPERTIES
		//=========================================================================

		protected SystemServer SystemServer
		{
			// This returns whatever was last passed to SetSystem, and may be null if SetSystem has
			// not been called.
			get
			{
				return m_system;
			}
		}

		//=========================================================================
		//  PUBLIC METHODS
		//=========================================================================

		/// <summary>
		/// Implementation of the Dispose pattern because we must implement the interface
		/// <see cref="IDisposable"/>
		/// </summary>
		public void Dispose()
		{
			// SuppressFinalize keeps any finalizer a derived class adds from running after an
			// explicit Dispose.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Virtual method that you can override. Do not call this method directly; it is 
		/// called by the Dispose pattern.
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
