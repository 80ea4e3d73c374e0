/*
 * Wraps system flags, which are name/value pairs, behind one of two backends picked when the
 * object is built. One backend is a live COM object (IRSystemFlag or IRSystemFlags), whose reads
 * turn any COMException into the result of COMExceptionConverter.Convert. The other is a proxy
 * that reads its data once from a StreamReaderHelper and keeps it in memory. SystemFlag and
 * SystemFlagCollection each hold one private IHelper and forward their members to it. The static
 * Create overloads are the way in, and they return null for a null source. For the stream form,
 * the collection reads a ushort count and then each flag reads its name and its value, in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Pivotal.Core;
using Pivotal.Interop.Com;

using Pivotal.Private.Common;
using Pivotal.Private.Core;

namespace DordeLix.Pivotal.Engine.Common
{
    public class SystemFlag
    {
        /// <summary>
        /// Shape shared by both backends; IRSystemFlag exposes the underlying COM object, or null
        /// when there is none.
        /// </summary>
        private interface IHelper
        {
            IRSystemFlag IRSystemFlag { get; }
            string Name { get; }
            string Value { get; }
        } // ends -- private interface IHelper

        private class SystemHelper : IHelper
        {
            private IRSystemFlag m_systemFlag = null;

            internal SystemHelper(IRSystemFlag systemFlag)
            {
                m_systemFlag = systemFlag;
            }

            public IRSystemFlag IRSystemFlag
            {
                get { return m_systemFlag; }
            }

            public string Name
            {
                get
                {
                    // Only the property read is guarded, and a COMException from it is rethrown as
                    // whatever COMExceptionConverter.Convert returns.
                    try
                    {
                        return m_systemFlag.Name;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public string Value
            {
                get
                {
                    try
                    {
                        return m_systemFlag.Value;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }
        } // ends -- private class SystemHelper

        /// <summary>
        /// Snapshot backend: the name and value are read from the stream once, in the constructor,
        /// and are not changed afterwards.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            private string m_name = null;
            private string m_value = null;

            internal ProxyHelper(StreamReaderHelper reader)
            {
                // The stream must hold the name string before the value string; reading them the
                // other way round would swap the two fields for every flag.
                m_name = reader.ReadAsCRString();
                m_value = reader.ReadAsCRString();
            }

            public IRSystemFlag IRSystemFlag
            {
                // No COM object stands behind a stream-loaded flag, so internal callers asking for
                // IRSystemFlag get null.
                get { return null; }
            }

            public string Name
            {
                get { return m_name; }
            }

            public string Value
            {
                get { return m_value; }
            }
        } // ends -- private class ProxyHelper

        /// <summary>
        /// Only the private constructors assign this; it stays null after the internal
        /// parameterless constructor.
        /// </summary>
        private IHelper m_helper = null;

        internal SystemFlag()
        {
        }

        private SystemFlag(IRSystemFlag systemFlag)
        {
            m_helper = new SystemHelper(systemFlag);
        }

        private SystemFlag(StreamReaderHelper reader)
        {
            m_helper = new ProxyHelper(reader);
        }

        /// <summary>
        /// Null in gives null out, so a possibly absent COM reference can be passed straight
        /// through.
        /// </summary>
        internal static SystemFlag Create(IRSystemFlag systemFlag)
        {
            if (systemFlag == null)
            {
                return null;
            }
            else
            {
                return new SystemFlag(systemFlag);
            }
        }

        /// <summary>
        /// A null reader gives null; otherwise the reader is consumed for exactly two strings.
        /// </summary>
        internal static SystemFlag Create(StreamReaderHelper reader)
        {
            if (reader == null)
            {
                return null;
            }
            else
            {
                return new SystemFlag(reader);
            }
        }

        internal IRSystemFlag IRSystemFlag
        {
            get { return m_helper.IRSystemFlag; }
        }

        public string Name
        {
            get { return m_helper.Name; }
        }

        public string Value
        {
            get { return m_helper.Value; }
        }
    }

#region Class: SystemFlagCollection

    public class SystemFlagCollection : IEnumerable<SystemFlag>
    {
        /// <summary>
        /// Both backends provide a count, lookup by position and by name, a membership test and
        /// enumeration.
        /// </summary>
        private interface IHelper
        {
            IRSystemFlags IRSystemFlags { get; }

            int Count { get; }
            SystemFlag this[int index] { get; }
            SystemFlag this[string name] { get; }

            bool Contains(string name);
            IEnumerator<SystemFlag> GetEnumerator();
        } // ends -- private interface IHelper

        private class SystemHelper : IHelper
        {
            private IRSystemFlags m_systemFlags = null;

            internal SystemHelper(IRSystemFlags systemFlags)
            {
                m_systemFlags = systemFlags;
            }

            public IRSystemFlags IRSystemFlags
            {
                get { return m_systemFlags; }
            }

            public int Count
            {
                get
                {
                    try
                    {
                        return m_systemFlags.Count;
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public SystemFlag this[int index]
            {
                get
                {
                    try
                    {
                        // Each access builds a new SystemFlag wrapper around the COM item, so two
                        // reads of the same index return distinct objects; a null COM item gives
                        // null through Create.
                        return SystemFlag.Create(m_systemFlags[index]);
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public SystemFlag this[string name]
            {
                get
                {
                    try
                    {
                        return SystemFlag.Create(m_systemFlags[name]);
                    }
                    catch (COMException e)
                    {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            public bool Contains(string name)
            {
                try
                {
                    // Membership goes through a cast to IPrivate_Collection; if the COM object
                    // does not implement it, the cast throws InvalidCastException, which this
                    // catch does not handle.
                    return ((IPrivate_Collection)m_systemFlags).private_ContainsName(name);
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            public IEnumerator<SystemFlag> GetEnumerator()
            {
                try
                {
                    // SystemFlag.Create is passed as the conversion for each IRSystemFlag. Only
                    // obtaining the enumerator is inside this try; errors raised later while
                    // iterating are outside this catch.
                    return new GenericWrapperEnumerator<SystemFlag, IRSystemFlag>(SystemFlag.Create, m_systemFlags.GetEnumerator());
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        } // ends -- private class SystemHelper

        private class ProxyHelper : IHelper
        {
            /// <summary>
            /// Maps each flag name to its position in m_systemFlagsCollection, so lookup by name
            /// needs no scan while the list keeps the stream order.
            /// </summary>
            private Dictionary<string, int> m_name2index = null;
            private List<SystemFlag> m_systemFlagsCollection = null;

            internal ProxyHelper(StreamReaderHelper reader)
            {
                // The count is a ushort, so there are at most 65535 flags; both containers are
                // presized to it.
                ushort count = reader.ReadUShort();

                m_systemFlagsCollection = new List<SystemFlag>((int)count);
                m_name2index = new Dictionary<string, int>((int)count);

                // Example: a count of 2 followed by flags A and B gives the list [A, B] and the
                // map {A:0, B:1}. A repeated name makes Dictionary.Add throw ArgumentException,
                // and a null name throws ArgumentNullException; either one aborts construction.
                for (int i = 0; i < (int)count; i++)
                {
                    SystemFlag systemFlag = SystemFlag.Create(reader);
                    m_systemFlagsCollection.Add(systemFlag);
                    m_name2index.Add(systemFlag.Name, i);
                }
            }

            public IRSystemFlags IRSystemFlags
            {
                get { return null; }
            }

            public int Count
            {
                get { return m_systemFlagsCollection.Count; }
            }

            public SystemFlag this[int index]
            {
                get
                {
                    // Accepts only indexes from 0 to Count - 1; with 3 flags, 3 or -1 throws.
                    if (index < 0 || index >= m_systemFlagsCollection.Count)
                    {
                        throw new System.ArgumentOutOfRangeException("index");
                    }

                    return m_systemFlagsCollection[index];
                }
            }

            public SystemFlag this[string name]
            {
                get
                {
                    int index;

                    // A missing name throws ArgumentException with the ItemNameNotFound text
                    // rather than returning null. Keys use the default string comparer, which is
                    // ordinal and case-sensitive.
                    if (!m_name2index.TryGetValue(name, out index))
                    {
                        throw new System.ArgumentException(CoreResource.ItemNameNotFound, "name");
                    }

                    return m_systemFlagsCollection[index];
                }
            }

            public bool Contains(string name)
            {
                return m_name2index.ContainsKey(name);
            }

            public IEnumerator<SystemFlag> GetEnumerator()
            {
                // Returns the list's own enumerator, so flags come out in the order they were read
                // from the stream.
                return m_systemFlagsCollection.GetEnumerator();
            }
        } // ends -- private class ProxyHelper

        /// <summary>
        /// Only the private constructors assign this helper.
        /// </summary>
        private IHelper m_helper = null;

        internal SystemFlagCollection()
        {
        }

        private SystemFlagCollection(IRSystemFlags systemFlags)
        {
            m_helper = new SystemHelper(systemFlags);
        }

        private SystemFlagCollection(StreamReaderHelper reader)
        {
            m_helper = new ProxyHelper(reader);
        }

        internal static SystemFlagCollection Create(IRSystemFlags systemFlags)
        {
            if (systemFlags == null)
            {
                return null;
            }
            else
            {
                return new SystemFlagCollection(systemFlags);
            }
        }

        internal static SystemFlagCollection Create(StreamReaderHelper reader)
        {
            if (reader == null)
            {
                return null;
            }
            else
            {
                return new SystemFlagCollection(reader);
            }
        }

        internal IRSystemFlags IRSystemFlags
        {
            get { return m_helper.IRSystemFlags; }
        }

        public int Count
        {
            get { return m_helper.Count; }
        }

        public SystemFlag this[int index]
        {
            get { return m_helper[index]; }
        }

        public SystemFlag this[string name]
        {
            get { return m_helper[name]; }
        }

        public bool Contains(string name)
        {
            return m_helper.Contains(name);
        }

        /// <summary>
        /// Returns an iterator for this collection.
        /// </summary>
        /// <returns>Collection iterator</returns>
        public IEnumerator<SystemFlag> GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }

        /// <summary>
        /// The non-generic IEnumerable path returns the same helper enumerator as the generic one.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }
    } // ends -- public class SystemFlagCollection

#endregion
} // ends -- namespace DordeLix.Pivotal.Engine.Common
