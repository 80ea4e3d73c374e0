/*
 * Presents a set of static lists by index, name or Id and as an enumerable. It is backed either by
 * a live IRStaticLists COM collection (SystemHelper) or by StaticList objects built up front from
 * DataTable rows for a given UserProfile (ProxyHelper). Each public member forwards to m_helper,
 * so behavior depends on the source: the COM path wraps each returned item through
 * StaticList.Create and converts COM errors, while the table path returns the prebuilt instances.
 * Only the internal Create factories construct it, and they return null when any argument is null.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using DordeLix.Pivotal.Engine.Common;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.StaticLists
{
	public class StaticListCollection : IEnumerable<StaticList>
	{
		//+= Declaration ==========================================================================
		private IHelper m_helper;

		#region Constructors
		private StaticListCollection()
		{
		}

		private StaticListCollection(IRStaticLists staticLists)
		{
			m_helper = new SystemHelper(staticLists);
		}

		private StaticListCollection(DataTable dataTable, UserProfile userProfile)
		{
			m_helper = new ProxyHelper(dataTable, userProfile);
		}
		#endregion

		#region Internal Static Methods
		internal static StaticListCollection Create(IRStaticLists staticLists)
		{
			if (staticLists == null) { return null; }

			return new StaticListCollection(staticLists);
		}

		internal static StaticListCollection Create(DataTable dataTable, UserProfile userProfile)
		{
			// Both the table and the profile are required; if either is null, no collection is
			// made.
			if (dataTable == null || userProfile == null) { return null; }

			return new StaticListCollection(dataTable, userProfile);
		}
		#endregion

		#region Internal Properties
		/// <summary>
		/// Null when the collection was built from a DataTable.
		/// </summary>
		internal IRStaticLists IRStaticLists
		{
			get
			{
				return m_helper.IRStaticLists;
			}
		}
		#endregion

		#region Public Properties
		public int Count
		{
			get
			{
				return m_helper.Count;
			}
		}
		#endregion

		#region Public Indexers
		public StaticList this[int index]
		{
			get
			{
				return m_helper[index];
			}
		}

		public StaticList this[string name]
		{
			get
			{
				return m_helper[name];
			}
		}

		public StaticList this[Id id]
		{
			get
			{
				return m_helper[id];
			}
		}
		#endregion

		#region GetEnumerator Methods
		public IEnumerator<StaticList> GetEnumerator()
		{
			return m_helper.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return m_helper.GetEnumerator();
		}
		#endregion

		private interface IHelper
		{
			IRStaticLists IRStaticLists { get; }

			int Count { get; }

			StaticList this[int index] { get; }

			StaticList this[string name] { get; }

			StaticList this[Id id] { get; }

			IEnumerator<StaticList> GetEnumerator();
		}

		private class SystemHelper : IHelper
		{
			//+= Declaration =======================================================================
			private IRStaticLists m_staticLists;

			#region Constructors
			internal SystemHelper(IRStaticLists staticLists)
			{
				m_staticLists = staticLists;
			}
			#endregion

			#region IHelper Members
			public IRStaticLists IRStaticLists
			{
				get
				{
					return m_staticLists;
				}
			}

			public int Count
			{
				get
				{
					try
					{
						return m_staticLists.Count;
					}
					catch (COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public StaticList this[int index]
			{
				get
				{
					try
					{
						return StaticList.Create(m_staticLists[index]);
					}
					catch (COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public StaticList this[string name]
			{
				get
				{
					// A name that parses as an Id hex string is rejected with ArgumentException,
					// which keeps name lookups apart from Id lookups; use the Id indexer for
					// those.
					if (Id.IsIdHexString(name))
					{
						throw new ArgumentException(CoreResource.NameMustBeName, "name");
					}

					try
					{
						return StaticList.Create(m_staticLists[name]);
					}
					catch (COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public StaticList this[Id id]
			{
				get
				{
					if (id == null)
					{
						throw new ArgumentNullException("id");
					}

					try
					{
						// The COM collection is indexed by the Id's byte array, not by the Id
						// object itself.
						return StaticList.Create(m_staticLists[id.ToByteArray()]);
					}
					catch (COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public IEnumerator<StaticList> GetEnumerator()
			{
				try
				{
					// GenericWrapperEnumerator applies StaticList.Create to each IRStaticList as
					// the COM enumerator advances; only an error raised while obtaining that
					// enumerator is converted here.
					return new GenericWrapperEnumerator<StaticList, IRStaticList>(StaticList.Create, m_staticLists.GetEnumerator());
				}
				catch (COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}
			#endregion
		}

		private class ProxyHelper : IHelper
		{
			//+= Declaration =======================================================================
			private PivotalCollection<StaticList> m_staticListCollection;

			#region Constructors
			internal ProxyHelper(DataTable dataTable, UserProfile userProfile)
			{
				// Capacity is set to the row count. Each row becomes one StaticList registered
				// under both its Name and its Id, so the name and Id indexers can find it; for
				// example, a table of three rows yields Count 3.
				m_staticListCollection = new PivotalCollection<StaticList>(dataTable.Rows.Count);

				foreach (DataRow row in dataTable.Rows)
				{
					StaticList item = StaticList.Create(row, userProfile);
					m_staticListCollection.Add(item, item.Name, item.Id);
				}
			}
			#endregion

			#region IHelper Members
			public IRStaticLists IRStaticLists
			{
				get
				{
					return null;
				}
			}

			public int Count
			{
				get
				{
					return m_staticListCollection.Count;
				}
			}

			public StaticList this[int index]
			{
				get
				{
					return m_staticListCollection[index];
				}
			}

			/// <summary>
			/// Unlike the COM path, this lookup makes no Id-hex-string check on the name and relies
			/// on PivotalCollection to handle missing keys.
			/// </summary>
			public StaticList this[string name]
			{
				get
				{
					return m_staticListCollection[name];
				}
			}

			public StaticList this[Id id]
			{
				get
				{
					return m_staticListCollection[id];
				}
			}

			public IEnumerator<StaticList> GetEnumerator()
			{
				return m_staticListCollection.GetEnumerator();
			}
			#endregion
		}
	}
}
