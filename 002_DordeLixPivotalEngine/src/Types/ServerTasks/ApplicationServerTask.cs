/*
 * Abstract base for application server tasks: a derived task is created with no arguments, then
 * receives its SystemServer through SetSystem, and reads it back through the protected
 * SystemServer property. Dispose follows the standard pattern, with cleanup left to overrides of
 * Dispose(bool).
 */
using System;

using Pivotal.Private.Common;

namespace DordeLix.Pivotal.Engine.Types.ServerTasks
{
	public abstract class ApplicationServerTask : IDisposable
	{
		private DordeLix.Pivotal.Engine.Server.SystemServer m_system;
		
		protected ApplicationServerTask()
		{
		}

		/// <summary>
		/// Must be called before a derived task uses SystemServer; until then the property returns
		/// null.
		/// </summary>
		internal void SetSystem(DordeLix.Pivotal.Engine.Server.SystemServer system)
		{
			m_system = system;
		}

		internal DordeLix.Pivotal.Engine.Server.SystemServer GetSystem()
		{
			return m_system;
		}

		protected DordeLix.Pivotal.Engine.Server.SystemServer SystemServer
		{
			get
			{
				return m_system;
			}
		}

		/// <summary>
		/// Runs Dispose(true) first, then GC.SuppressFinalize, so that overrides release resources
		/// before finalization is turned off.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
