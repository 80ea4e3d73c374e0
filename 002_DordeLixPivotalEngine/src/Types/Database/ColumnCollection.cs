using Pivotal.Interop.Com;
using Pivotal.Private.Client;
using Pivotal.Core;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using System.Collections;
using System.Collections.Generic;
using DordeLix.Pivotal.Engine.Common;

namespace DordeLix.Pivotal.Engine.Types.Database
{
	/// <summary>
	/// A functional interface to the columns that belong to a table.
	/// </summary>
	/// <status> Proposed Real </status>
	public class ColumnCollection : IEnumerable<Column>
	{
		private IHelper m_helper;

		/************************************************************
		 * Constructors
		 ***********************************************************/
		/// <summary>
		/// Creates an uninitialized instance of a class.
		/// </summary>
		private ColumnCollection()
		{
		}

		/// <summary>
		/// Creates an initialized instance.
		/// </summary>
		/// <param name="fields">The fields to wrap.</param>
		private ColumnCollection(IRFields fields)
		{
			// Each access goes back to the COM collection, and no columns are cached.
			m_helper = new SystemHelper(fields);
		}

		/// <summary>
		/// Creates an instance of a column class based on data in the reader.
		/// </summary>
		/// <param name="reader">A reader preset to the correct location in the stream, and containing the data needed to build the class.</param>
		/// <param name="userProfile"> The user profile for the current user.</param>
		/// <param name="table"> The table containing these columns.</param>
		private ColumnCollection(StreamReaderHelper reader, UserProfile userProfile, Table table)
		{
			m_helper = new ProxyHelper(reader, userProfile, table);
		}

		/************************************************************
		 * Creation Methods
		 ***********************************************************/
		/// <summary>
		/// Creates a collection wrapping the given COM fields.
		/// </summary>
		/// <param name="fields">The fields to wrap.</param>
		/// <returns> The collection, or null if no fields were given.</returns>
		internal static ColumnCollection Create(IRFields fields)
		{
			if (fields == null)
			{
				return null;
			}
			return new ColumnCollection(fields);
		}

		/// <summary>
		/// Creates a collection based on data in the reader.
		/// </summary>
		/// <param name="reader">A reader preset to the correct location in the stream, and containing the data needed to build the class.</param>
		/// <param name="userProfile"> The user profile for the current user.</param>
		/// <param name="table"> The table containing these columns.</param>
		/// <returns> The collection, or null if no table or reader was given.</returns>
		internal static ColumnCollection Create(StreamReaderHelper reader, UserProfile userProfile, Table table)
		{
			// The user profile is passed on without being checked here.
			if (table == null || reader == null)
			{
				return null;
			}
			return new ColumnCollection(reader, userProfile, table);
		}

		/************************************************************
		 * Public Properties
		 ***********************************************************/
		/// <summary>
		/// The low level IRFields that stores the data we are wrapping.
		/// </summary>
		internal IRFields IRFields
		{
			get { return m_helper.IRFields; }
		}

		/// <summary>
		/// The number of columns in this collection.
		/// </summary>
		/// <status> Proposed </status>
		public int Count
		{
			get { return m_helper.Count; }
		}

		/// <summary>
		/// Returns an individual column, based on its 0-based index in the collection.
		/// </summary>
		/// <param name="index"></param>
		/// <status> Proposed </status>
		/// <returns></returns>
		public Column this[int index]
		{
			get { return m_helper[index]; }
		}

		/// <summary>
		/// Returns an individual column, based on its (case-insensitive) name.
		/// </summary>
		/// <param name="name"></param>
		/// <status> Proposed </status>
		/// <returns></returns>
		public Column this[string name]
		{
			get { return m_helper[name]; }
		}

		/// <summary>
		/// Returns an individual column, based on its ID.
		/// </summary>
		/// <param name="id"></param>
		/// <status> Proposed </status>
		/// <returns></returns>
		public Column this[Id id]
		{
			get { return m_helper[id]; }
		}

		/// <summary>
		/// Returns an enumerator that can iterate through the collection.
		/// </summary>
		/// <returns></returns>
		/// <status> Proposed </status>
		public IEnumerator<Column> GetEnumerator()
		{
			return m_helper.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return m_helper.GetEnumerator();
		}

		/************************************************************
		 * System Helper Class
		 ***********************************************************/
		/// <summary>
		/// A helper class used to allow us to share the ColumnCollection class between client and server.
		/// This class knows how to deal with IRFields methods, and system information.
		/// </summary>
		private class SystemHelper : IHelper
		{
			private IRFields m_fields;

			internal SystemHelper(IRFields fields)
			{
				m_fields = fields;
			}

			public IRFields IRFields
			{
				get { return m_fields; }
			}

			public int Count
			{
				get
				{
					try
					{
						return m_fields.Count;
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public Column this[int index]
			{
				get
				{
					try
					{
						// Each access wraps the COM field in a new Column. Two reads of the same
						// index return different objects.
						return Column.Create(m_fields[index]);
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public Column this[string name]
			{
				get
				{
					try
					{
						// A string shaped like an id hex string is rejected, so an id can never be
						// looked up as a name. Callers must use the Id indexer instead.
						if (Engine.Id.IsIdHexString(name))
						{
							throw new System.ArgumentException(CoreResource.NameMustBeName, "name");
						}
						return Column.Create(m_fields[name]);
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public Column this[Id id]
			{
				get
				{
					// The null check sits outside the try, so a missing id raises
					// ArgumentNullException rather than a converted COM error.
					if (id == null)
					{
						throw new System.ArgumentNullException("id");
					}
					try
					{
						return Column.Create(m_fields[id.ToByteArray()]);
					}
					catch (System.Runtime.InteropServices.COMException e)
					{
						throw COMExceptionConverter.Convert(e);
					}
				}
			}

			public IEnumerator<Column> GetEnumerator()
			{
				try
				{
					// Each COM field is wrapped in a Column as the enumeration reaches it. Nothing
					// is materialized up front.
					return new GenericWrapperEnumerator<Column, IRField>(Column.Create, m_fields.GetEnumerator());
				}
				catch (System.Runtime.InteropServices.COMException e)
				{
					throw COMExceptionConverter.Convert(e);
				}
			}
		}

		/************************************************************
		 * Proxy Helper Class
		 ***********************************************************/
		/// <summary>
		/// A helper class used to allow us to share the ColumnCollection class between client and server.
		/// This class knows how to deal with a proxy table.
		/// </summary>
		private class ProxyHelper : IHelper
		{
			private PivotalCollection<Column> m_columns;

			/// <summary>
			/// Creates an instance of a proxy helper.
			/// </summary>
			/// <param name="userProfile"> The user profile for the current user.</param>
			/// <param name="reader">A reader preset to the correct location in the stream, and containing the data needed to build the class.</param>
			internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile, Table table)
			{
				// The stream holds a column count followed by that many column records. Each
				// Column.Create consumes exactly one record, leaving the reader positioned after
				// the last one.
				int count = reader.ReadInt();
				// Name lookups ignore case using ordinal comparison, so "Status" and "STATUS" find
				// the same column.
				m_columns = new PivotalCollection<Column>(count, System.StringComparer.OrdinalIgnoreCase);
				for (int i = 0; i < count; i++)
				{
					Column item = Column.Create(reader, userProfile, table);
					// Each column is indexed by position, name and Id, which serves all three
					// indexers from a single read.
					m_columns.Add(item, item.Name, item.Id);
				}
			}

			public IRFields IRFields
			{
				// A proxy collection has no COM fields behind it, so callers of IRFields must
				// handle null.
				get { return null; }
			}

			public int Count
			{
				get { return m_columns.Count; }
			}

			public Column this[int index]
			{
				get { return m_columns[index]; }
			}

			public Column this[string name]
			{
				get { return m_columns[name]; }

			}

			public Column this[Id id]
			{
				get { return m_columns[id]; }
			}

			public IEnumerator<Column> GetEnumerator()
			{
				return m_columns.GetEnumerator();
			}
		}

		/// <summary>
		/// A helper interface that defines the functions and properties that need to be implemented by a helper class.
		/// </summary>
		private interface IHelper
		{
			IRFields IRFields { get; }
			int Count { get; }
			Column this[int index] { get; }
			Column this[string name] { get; }
			Column this[Id id] { get; }
			IEnumerator<Column> GetEnumerator();
		}
	}
}
