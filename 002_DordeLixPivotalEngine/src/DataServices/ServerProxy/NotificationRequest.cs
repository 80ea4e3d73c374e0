#region Using Directives

using System;
using System.ComponentModel;
using DordeLix.Pivotal.Engine.Types.Searches;
using CoreResource = Pivotal.Core.CoreResource;

#endregion

namespace DordeLix.Pivotal.Engine.DataServices.ServerProxy
{
	/// <summary>
	/// 	This Class encapsulates a C/S communication request
	/// </summary>
	public class NotificationRequest
	{
		/// <summary>
		/// Set once under m_instanceLock. A second Initialize throws, so each instance serves a
		/// single request.
		/// </summary>
		private bool m_initialized;
		private SearchCriteria m_searchCriteria;
		private string m_queueId;
		private EventHandler<NotificationEventArgs> m_eventHandler;
		private AsyncOperation m_asyncOperation;
		private bool m_isCancelled;
		private readonly object m_instanceLock = new Object();

		private NotificationRequest()
		{
		}

		#region Constructors
		/// <summary>
		/// The handler is required up front because it is the only way results reach the caller.
		/// </summary>
		public NotificationRequest(EventHandler<NotificationEventArgs> eventHandler)
		{
			if (eventHandler == null)
			{
				throw new ArgumentNullException("eventHandler");
			}
			m_eventHandler = eventHandler;
		}
		#endregion
		#region Methods
		/// <summary>
		/// This method initializes a NotificationRequest
		/// </summary>
		/// <param name="searchCriteria"></param>
		/// <param name="queueId"></param>
		/// <param name="asyncOperation"></param>
		internal void Initialize(SearchCriteria searchCriteria, string queueId, AsyncOperation asyncOperation)
		{
			//validate input
			if (searchCriteria == null)
			{
				throw new ArgumentNullException("searchCriteria");
			}

			// An empty queue id is rejected the same way as null, with ArgumentNullException.
			if (String.IsNullOrEmpty(queueId))
			{
				throw new ArgumentNullException("queueId");
			}

			if (asyncOperation == null)
			{
				throw new ArgumentNullException("asyncOperation");
			}

			// The check and the set happen together under the lock, so two concurrent Initialize
			// calls cannot both pass; only the first wins.
			lock (m_instanceLock)
			{
				if (m_initialized)
				{
					throw new InvalidOperationException(CoreResource.CannotReuseInstances);
				}

				//set initializations policy
				m_initialized = true;
			}

			//initialize instance
			m_searchCriteria = searchCriteria;
			m_queueId = queueId;
			m_asyncOperation = asyncOperation;
		}
		#endregion
		#region Properties
		internal SearchCriteria SearchCriteria
		{
			get { return m_searchCriteria; }
		}
		internal string QueueId
		{
			get { return m_queueId; }
		}
		internal AsyncOperation AsyncOperation
		{
			get { return m_asyncOperation; }
		}

		internal EventHandler<NotificationEventArgs> OnNotificationEventHandler
		{
			get { return m_eventHandler; }
		}
		/// <summary>
		/// If the NotificationRequest is canceled
		/// </summary>
		/// <value>
		/// 	<c>true</c> if this instance is cancelled; otherwise, <c>false</c>.
		/// </value>
		public bool IsCancelled
		{
			get { return m_isCancelled; }
		}
		#endregion

		/// <summary>
		/// Cancels this instance or more precisely sets the Cancel field to true but
		/// does not actually cancel the request because you cannot cancel a service
		/// hitting the database. You just set the field to true to allow the service
		/// to ignore the request
		/// </summary>
		public void Cancel()
		{
			// Only sets a flag and does not stop work already started. The service is expected to
			// check IsCancelled and ignore the result.
			m_isCancelled = true;
		}
	}
}
