#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using EngineTypesSearches = DordeLix.Pivotal.Engine.Types.Searches;

#endregion

namespace DordeLix.Pivotal.Engine.DataServices.ServerProxy
{
	/// <summary>
	/// This Class aggregates the event args for when a NotificationRequest is Initialized
	/// </summary>
	public class NotificationEventArgs : EventArgs
	{
		/// <summary>
		/// Either the exception or the three row sets are filled, never both. Each internal
		/// constructor sets one group and leaves the other null.
		/// </summary>
		private readonly DataTable m_rowsAdded;
		private readonly DataTable m_rowsUpdated;
		private readonly ICollection<Id> m_idRowsRemoved;
		private readonly Exception m_exception;

		#region Constructors

		/// <summary>
		/// Keeps callers from building args that carry neither an exception nor row data.
		/// </summary>
		private NotificationEventArgs()
		{
		}

		internal NotificationEventArgs(Exception exception)
		{
			m_exception = exception;
		}
		internal NotificationEventArgs(DataTable rowsAdded, DataTable rowsUpdated, ICollection<Id> idRowsRemoved)
		{
			m_rowsAdded = rowsAdded;
			m_rowsUpdated = rowsUpdated;
			m_idRowsRemoved = idRowsRemoved;
		}
		#endregion
		#region Properties
		/// <summary>
		/// The exception that occurred during the event
		/// </summary>
		/// <value></value>
		public Exception Exception
		{
			get { return m_exception; }
		}
		/// <summary>
		/// The rows that were added in the NotificationQueue
		/// </summary>
		/// <value></value>
		public DataTable AddedRows
		{
			get { return m_rowsAdded; }
		}
		/// <summary>
		/// The rows that were updated in the NotificationQueue
		/// </summary>
		/// <value></value>
		public DataTable UpdatedRows
		{
			get { return m_rowsUpdated; }
		}
		/// <summary>
		/// The Id of the rows that were removed
		/// </summary>
		/// <value></value>
		public ICollection<Id> RemovedRowsIds
		{
			get { return m_idRowsRemoved; }
		}
		#endregion
	}
}
