using System;

using Pivotal.Private.Common;

namespace DordeLix.Pivotal.Engine.Types.ServerTasks
{
	/// <summary>
	/// Base class for data template server tasks. It works the same way as ApplicationServerTask:
	/// SystemServer stays null until the engine calls SetSystem.
	/// </summary>
	public abstract class DataTemplateServerTask : IDisposable
	{
		private DordeLix.Pivotal.Engine.Server.SystemServer m_system;
		
		protected DataTemplateServerTask()
		{
		}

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

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Does nothing by default. Subclasses override it to release their resources when
		/// disposing is true.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
