/*
 * Exposes a set of Table objects by position, Id, name and enumeration, using the same two-helper
 * design as Table. SystemHelper forwards each lookup to a COM IRTables collection and wraps the
 * result with Table.Create, so every access yields a fresh Table wrapper. ProxyHelper indexes a
 * list of Table objects in a PivotalCollection keyed by name and Id. Both static Create overloads
 * return null for null input. Table's ProxyHelper uses this collection to find referencing foreign
 * keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Pivotal.Core;
using Pivotal.Private.Common;
using Pivotal.Interop.Com;
using Pivotal.Private.Core;

namespace DordeLix.Pivotal.Engine.Types.Database
{
    public class TableCollection : IEnumerable<Table>
    {
        /// <summary>
        /// Each public member of TableCollection forwards to exactly one member here.
        /// </summary>
        private interface IHelper
        {
            IRTables IRTables
            {
                get;
            }
            int Count
            {
                get;
            }
            Table this[int index]
            {
                get;
            }
            Table this[Id id]
            {
                get;
            }
            Table this[String name]
            {
                get;
            }
            IEnumerator<Table> GetEnumerator();
        }

        /// <summary>
        /// COM exceptions are converted as in Table's SystemHelper, and a null COM item becomes a
        /// null Table through Table.Create.
        /// </summary>
        private class SystemHelper : IHelper
        {
            private IRTables m_tables;

            internal SystemHelper(IRTables tables)
            {
                m_tables = tables;
            }

            public IRTables IRTables
            {
                get { return m_tables; }
            }

            public int Count
            {
                get
                {
                    try
                    {
                        return m_tables.Count;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public Table this[int index]
            {
                get
                {
                    try
                    {
                        // The index goes straight to the COM collection; no range check is done
                        // here.
                        return Table.Create(m_tables[index]);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public Table this[Id id]
            {
                get
                {
                    // Null is rejected before the COM call because ToByteArray needs an instance;
                    // the COM collection is then indexed by the id's byte array.
                    if (id == null)
                    {
                        throw new ArgumentNullException("id");
                    }

                    try
                    {
                        return Table.Create(m_tables[id.ToByteArray()]);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public Table this[String name]
            {
                get
                {
                    // A name that Id.IsIdHexString accepts is refused with ArgumentException, so a
                    // hex id string can't be looked up as a name; the Id indexer handles ids.
                    if (Id.IsIdHexString(name))
                    {
                        throw new ArgumentException(CoreResource.NameMustBeName, "name");
                    }

                    try
                    {
                        return Table.Create(m_tables[name]);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public IEnumerator<Table> GetEnumerator()
            {
                try
                {
                    // The explicit delegate type makes the compiler pick the Create(IRTable)
                    // overload. The enumerator is given Table.Create to turn COM items into
                    // Tables.
                    GenericWrapperEnumerator<Table, IRTable>.CreateDelegate createDel = Table.Create;
                    return new GenericWrapperEnumerator<Table, IRTable>(createDel, m_tables.GetEnumerator());
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// In-memory back end: lookups go straight to PivotalCollection with no argument checks
        /// here, and IRTables is null.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            private PivotalCollection<Table> m_tableCollection;

            internal ProxyHelper(IList<Table> tables)
            {
                // Capacity is preset to the list size. Each table is added under both its Name and
                // its Id, so both the name and Id indexers can find it.
                m_tableCollection = new PivotalCollection<Table>(tables.Count);
                foreach (Table table in tables)
                {
                    m_tableCollection.Add(table, table.Name, table.Id);
                }
            }

            public IRTables IRTables
            {
                get { return null; }
            }

            public int Count
            {
                get { return m_tableCollection.Count; }
            }

            public Table this[int index]
            {
                get { return m_tableCollection[index]; }
            }

            public Table this[Id id]
            {
                get { return m_tableCollection[id]; }
            }

            public Table this[String name]
            {
                get { return m_tableCollection[name]; }
            }

            public IEnumerator<Table> GetEnumerator()
            {
                return m_tableCollection.GetEnumerator();
            }
        }

        private IHelper m_helper;

        private TableCollection()
        {
        }

        private TableCollection(IRTables tables)
        {
            m_helper = new SystemHelper(tables);
        }

        private TableCollection(IList<Table> tables)
        {
            m_helper = new ProxyHelper(tables);
        }

        /// <summary>
        /// Null input gives a null collection, not an empty one; the list overload below does the
        /// same.
        /// </summary>
        internal static TableCollection Create(IRTables tables)
        {
            if (tables == null) return null;
            return new TableCollection(tables);
        }

		internal static TableCollection Create(IList<Table> tables)
		{
			if (tables == null) return null;
			return new TableCollection(tables);
		}

        internal IRTables IRTables
        {
            get
            {
                return m_helper.IRTables;
            }
        }

        /// <summary>
        /// Returns the number of tables in this collection. Read-only.
        /// </summary>
        public int Count
        {
            get
            {
                return m_helper.Count;
            }
        }

        /// <summary>
        /// Gets a table from this collection at a specified index.
        /// </summary>
        /// <param name="index">0-based index.</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <para><paramref name="index"/> is less than 0.</para>
        /// <para>-or-</para>
        /// <para><paramref name="index"/> is greater than or equal to <see cref="Count"/>.</para>
        /// </exception>
        /// <returns>A table.</returns>
        public Table this[int index]
        {
            get
            {
                return m_helper[index];
            }
        }

        /// <summary>
        /// Gets a table from this collection with a specified Id.
        /// </summary>
        /// <param name="id">A table's Id.</param>
        /// <returns>
        /// A table, or <code>Null</code> if no match is found.
        /// </returns>
        public Table this[Id id]
        {
            get
            {
                return m_helper[id];
            }
        }

        /// <summary>
        /// Gets a table from this collection with a specified name.
        /// </summary>
        /// <param name="name">A table's name.</param>
        /// <returns>A table, or <code>Null</code> if no match is found.</returns>
        public Table this[String name]
        {
            get
            {
                return m_helper[name];
            }
        }

        /// <summary>
        /// The generic and non-generic enumerators both come from the helper, so they yield the
        /// same Table items.
        /// </summary>
        public IEnumerator<Table> GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }

        IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }
    }
}
