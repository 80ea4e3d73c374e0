/*
 * Abstract base for server tasks behind data-template operations: a derived task is created with
 * no arguments, gets its SystemServer through SetSystem, and can override any of the six virtual
 * operations for new, add, new-secondary, load, save and delete.
 */
using System;
using System.Data;
using DordeLix.Pivotal.Engine.Types.DataTemplates;

using Pivotal.Private.Common;

namespace DordeLix.Pivotal.Engine.Types.ServerTasks
{
	public abstract class DataTemplateServerTask : IDisposable
	{
		private DordeLix.Pivotal.Engine.Server.SystemServer m_system;
		
		protected DataTemplateServerTask()
		{
		}

		/// <summary>
		/// Must run before any data operation; each default operation dereferences m_system and
		/// throws NullReferenceException if it was never set.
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

		// Default data template operations: the form's own work, without calling back into this task.
		protected internal virtual DataSet NewData(DataTemplate template, ParameterList parameters)
		{
			// An override can call base.NewData to get the default result and then adjust it; the
			// other five operations allow the same.
			return m_system.DataService.NewDataDirect(template, parameters);
		}

		protected internal virtual Id AddData(DataTemplate template, DataSet data, ParameterList parameters)
		{
			return m_system.DataService.AddDataDirect(template, data, parameters);
		}

		protected internal virtual void NewSecondaryData(DataTemplate template, string secondaryName, DataTable table, ParameterList parameters)
		{
			m_system.DataService.NewSecondaryDataDirect(template, secondaryName, table, parameters);
		}

		protected internal virtual DataSet LoadData(DataTemplate template, Id rowId, ParameterList parameters)
		{
			return m_system.DataService.LoadDataDirect(template, rowId, parameters);
		}

		protected internal virtual void SaveData(DataTemplate template, DataSet data, ParameterList parameters)
		{
			m_system.DataService.SaveDataDirect(template, data, parameters);
		}

		protected internal virtual void DeleteData(DataTemplate template, Id rowId, ParameterList parameters)
		{
			// Like the other defaults, this only forwards its arguments unchanged to the matching
			// method on DataService.
			m_system.DataService.DeleteDataDirect(template, rowId, parameters);
		}

		/// <summary>
		/// Calls Dispose(true) and then suppresses finalization; derived tasks put their cleanup in
		/// Dispose(bool).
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
