using System;
using System.Collections;
using System.Collections.Generic;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.Workflow
{
	/// <summary>
	/// The <see cref="ServerSystemWorkflowCollection"/> class represents a collection of <see cref="ServerSystemWorkflow"/> objects. 
	/// </summary>
	public class ServerSystemWorkflowCollection : IEnumerable<ServerSystemWorkflow>
	{
		internal ServerSystemWorkflowCollection()
		{
			// Keyed by name, so the index order is the sorted name order, not insertion order.
			m_workflows = new SortedList<string, ServerSystemWorkflow>();
		}

		internal void Add(ServerSystemWorkflow item)
		{
			// Throws on a duplicate or null name, because the sorted list requires unique,
			// non-null keys.
			m_workflows.Add(item.Name, item);
		}

		/// <summary>
		/// Gets the number of workflows in the collection. 
		/// </summary>
		public int Count
		{
			get
			{
				return m_workflows.Count;
			}
		}

		/// <summary>
		/// Gets a <see cref="ServerSystemWorkflow" /> reference using its index value.
		/// </summary>
		/// <value>A <see cref="ServerSystemWorkflow" /> reference.</value>
		public ServerSystemWorkflow this[int index]
		{
			get
			{
				return m_workflows.Values[index];
			}
		}

		/// <summary>
		/// Gets a <see cref="ServerSystemWorkflow" /> reference using its name.
		/// </summary>
		/// <value>A <see cref="ServerSystemWorkflow" /> reference.</value>
		public ServerSystemWorkflow this[string name]
		{
			get
			{
				// An Id hex string passed as a name is refused so it is not mistaken for a lookup
				// by Id.
				if (Id.IsIdHexString(name))
				{
					throw new ArgumentException(CoreResource.NameMustBeName, "name");
				}
				// Throws KeyNotFoundException for an unknown name.
				return m_workflows[name];
			}
		}

		/// <summary>
		/// Gets a <see cref="ServerSystemWorkflow" /> reference using its unique <see cref="Id" /> value.
		/// </summary>
		/// <value>A <see cref="ServerSystemWorkflow" /> reference.</value>
		public ServerSystemWorkflow this[Id id]
		{
			get
			{
				if (id == null)
				{
					throw new ArgumentNullException("id");
				}
				// Id lookup is a linear scan because the list is keyed only by name.
				foreach (ServerSystemWorkflow workflow in m_workflows.Values)
				{
					if (workflow.Id == id) { return workflow; }
				}
				throw new KeyNotFoundException();
			}
		}

		/// <summary>
		/// Returns a boolean that indicates whether the collection contains an item with the specified name.
		/// </summary>
		/// <param name="name">Name of item to find.</param>
		/// <returns><c>true</c>, if the collection contains the item; otherwise, <c>false</c>.</returns>
		public bool Contains(string name)
		{
			if (Id.IsIdHexString(name))
			{
				throw new ArgumentException(CoreResource.NameMustBeName, "name");
			}
			return m_workflows.ContainsKey(name);
		}

		/// <summary>
		/// Returns a boolean that indicates whether the collection contains an item with the specified id.
		/// </summary>
		/// <param name="id">The <see cref="Id" /> of the workflow to find.</param>
		/// <returns><c>true</c>, if the collection contains <see cref="Id" />; otherwise, <c>false</c>.</returns>
		public bool Contains(Id id)
		{
			if (id == null)
			{
				throw new ArgumentNullException("id");
			}

			// Same linear scan as the Id indexer, but reports a miss as false instead of throwing.
			foreach (ServerSystemWorkflow workflow in m_workflows.Values)
			{
				if (workflow.Id == id) { return true; }
			}
			return false;
		}

		/// <summary>
		/// Returns an enumerator that iterates through a collection.
		/// </summary>
		/// <returns>An <see cref="IEnumerator" /> object that can be used to iterate through the collection.</returns>
		public IEnumerator<ServerSystemWorkflow> GetEnumerator()
		{
			return m_workflows.Values.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return m_workflows.Values.GetEnumerator();
		}

		private SortedList<string, ServerSystemWorkflow> m_workflows;
	}
}
