/*
 * Wraps data-template segments as secondary sections and collects them behind one interface that
 * has two interchangeable backings. SecondaryDataSection is built either from a live COM segment
 * or from a stream reader plus user profile. Its insert, update and delete permissions are
 * combined from the base class's ReadOnly, AddProhibited and DeleteProhibited flags.
 * SecondaryDataSectionCollection chooses one helper in its constructor and forwards every member
 * to it. SystemHelper reads through to the COM segments collection on each call and converts COM
 * errors. ProxyHelper reads all sections from the stream once and serves them from memory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Pivotal.Interop.Com;
namespace DordeLix.Pivotal.Engine.Types.DataTemplates
{
    /// <summary>
    /// Represents a secondary section of a data template defined in Lifecycle Builder.
    /// </summary>
    public sealed class SecondaryDataSection : DataSection
    {
        #region constructors/destructors
        private SecondaryDataSection()
            : base(null)
        {
        }

        private SecondaryDataSection(IRSegment segment)
            : base(segment)
        {
        }

        private SecondaryDataSection(global::Pivotal.Private.Core.StreamReaderHelper reader, DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
            : base(reader, userProfile)
        {
        }

        /// <summary>
        /// Returns null for a null segment instead of throwing. The SystemHelper indexers and
        /// enumerator therefore pass that null straight on to their callers.
        /// </summary>
        internal static SecondaryDataSection Create(IRSegment segment)
        {
            if (segment == null)
            {
                return null;
            }

            return new SecondaryDataSection(segment);
        }

        /// <summary>
        /// If either argument is null it returns null without reading from the reader, so nothing
        /// is consumed from the stream.
        /// </summary>
        internal static SecondaryDataSection Create(global::Pivotal.Private.Core.StreamReaderHelper reader, DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
        {
            if (userProfile == null || reader == null)
            {
                return null;
            }

            return new SecondaryDataSection(reader, userProfile);
        }
        #endregion

        #region public properties

        /// <summary>
        /// Gets whether adding secondary entries to the parent entry is allowed.
        /// </summary>
        public bool IsInsertAllowed
        {
            get
            {
                // Both conditions must hold. For example, ReadOnly false with AddProhibited true
                // gives false, and ReadOnly true gives false whatever AddProhibited is.
                return !ReadOnly && !AddProhibited;
            }
        }

        /// <summary>
        /// Gets whether updating secondary entries in the parent entry is allowed.
        /// </summary>
        public bool IsUpdateAllowed
        {
            get
            {
                // Only ReadOnly is checked here; there is no separate update prohibition, unlike
                // insert and delete.
                return !ReadOnly;
            }
        }

        /// <summary>
        /// Gets whether removing secondary entries from the parent entry is allowed.
        /// </summary>
        public bool IsDeleteAllowed
        {
            get
            {
                // A section that is not read-only can still refuse deletes when DeleteProhibited
                // is set.
                return !ReadOnly && !DeleteProhibited;
            }
        }

        /// <summary>
        /// Gets the column in the section's base table containing the primary key
        /// of the parent entry in the parent section.
        /// </summary>
        public DordeLix.Pivotal.Engine.Types.Database.Column ForeignKeyColumn
        {
            get
            {
                // Nothing is stored on this class; the base lookup runs on every read.
                return this.GetForeignKeyColumn();
            }
        }

        public bool IsLogSecondary
        {
            get
            {
                return this.LogSecondary;
            }
        }

        public DordeLix.Pivotal.Engine.Types.Database.Table LogSecondaryFilterTable
        {
            get
            {
                return LogSecondaryTable;
            }
        }
        #endregion
    }

    /// <summary>
    /// Represents a collection of secondary data sections defined in Lifecycle Builder.
    /// </summary>
    public class SecondaryDataSectionCollection : IEnumerable<SecondaryDataSection>
    {
        #region private helper classes
        /// <summary>
        /// Gives the collection's public members one shape to delegate to, whether the sections
        /// come from COM or from a stream.
        /// </summary>
        private interface IHelper
        {
            IRSegments IRSegments { get; }

            int Count { get; }

            SecondaryDataSection this[int index] { get; }

            SecondaryDataSection this[Id id] { get; }

            SecondaryDataSection this[string name] { get; }

            IEnumerator<SecondaryDataSection> GetEnumerator();
        }

        /// <summary>
        /// Keeps a reference to the COM segments collection and looks up each request through it,
        /// so results reflect the COM collection at the time of the call.
        /// </summary>
        private class SystemHelper : IHelper
        {
            private IRSegments m_segments;

            internal SystemHelper(IRSegments segments)
            {
                m_segments = segments;
            }

            public IRSegments IRSegments
            {
                get
                {
                    return m_segments;
                }
            }

            public int Count
            {
                get
                {
                    try
                    {
                        return m_segments.Count;
                    }
                    catch (COMException e)
                    {
                        // Replaces the raw COMException with the converter's exception, so callers
                        // never see COM error types from this collection.
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            public SecondaryDataSection this[int index]
            {
                get
                {
                    try
                    {
                        // A new wrapper is created on every access, so two reads of the same index
                        // return distinct SecondaryDataSection objects.
                        return SecondaryDataSection.Create(m_segments[index]);
                    }
                    catch (COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            public SecondaryDataSection this[Id id]
            {
                get
                {
                    // Checked before the try so that ToByteArray is never called on null; the
                    // caller gets an ArgumentNullException rather than a converted COM error.
                    if (id == null)
                    {
                        throw new ArgumentNullException("id");
                    }

                    try
                    {
                        // The COM collection is indexed by the ID's byte-array form, not by the Id
                        // object.
                        return SecondaryDataSection.Create(m_segments[id.ToByteArray()]);
                    }
                    catch (COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            public SecondaryDataSection this[string name]
            {
                get
                {
                    // A name that parses as an ID hex string is refused with an ArgumentException,
                    // which keeps this indexer for names only; lookups by ID go through the Id
                    // indexer.
                    if (Id.IsIdHexString(name))
                    {
                        throw new ArgumentException(global::Pivotal.Core.CoreResource.NameMustBeName, "name");
                    }

                    try
                    {
                        return SecondaryDataSection.Create(m_segments[name]);
                    }
                    catch (COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            public IEnumerator<SecondaryDataSection> GetEnumerator()
            {
                try
                {
                    // Create is passed as the converter for each IRSegment the COM enumerator
                    // yields. Only COM errors raised while the enumerator is being obtained are
                    // converted here; errors raised later, during iteration, are outside this try.
                    return new global::Pivotal.Private.Common.GenericWrapperEnumerator<SecondaryDataSection, IRSegment>(SecondaryDataSection.Create, m_segments.GetEnumerator());
                }
                catch (COMException e)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Loaded once from the stream in its constructor and never refreshed, so it has no link to
        /// any COM object.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            private global::Pivotal.Private.Common.PivotalCollection<SecondaryDataSection> m_sections;

            internal ProxyHelper(global::Pivotal.Private.Core.StreamReaderHelper reader, DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
            {
                // Stream layout: an integer count, then that many serialized sections read back to
                // back. The reads must stay in this order because each one consumes the stream.
                int count = reader.ReadInt();
                m_sections = new global::Pivotal.Private.Common.PivotalCollection<SecondaryDataSection>(count);
                for (int i = 0; i < count; i++)
                {
                    SecondaryDataSection secondaryDataSection = SecondaryDataSection.Create(reader, userProfile);
                    // Registered under both Name and Id so the string and Id indexers can find it.
                    // Create cannot return null here because the collection's factory has already
                    // rejected a null reader or profile.
                    m_sections.Add(secondaryDataSection, secondaryDataSection.Name, secondaryDataSection.Id);
                }
            }

            /// <summary>
            /// A stream-loaded collection has no COM segments, so the internal IRSegments property
            /// returns null in this case.
            /// </summary>
            public IRSegments IRSegments { get { return null; } }
            public int Count { get { return m_sections.Count; } }
            public SecondaryDataSection this[int index] { get { return m_sections[index]; } }
            public SecondaryDataSection this[Id id] { get { return m_sections[id]; } }
            public SecondaryDataSection this[string name] { get { return m_sections[name]; } }
            public IEnumerator<SecondaryDataSection> GetEnumerator() { return m_sections.GetEnumerator(); }
        }
        #endregion


        #region constructors/destructors
        private SecondaryDataSectionCollection()
        {
        }

        private SecondaryDataSectionCollection(IRSegments segments)
        {
            // A non-null segments collection is guaranteed by the Create factory that calls this.
            m_helper = new SystemHelper(segments);
        }

        private SecondaryDataSectionCollection(global::Pivotal.Private.Core.StreamReaderHelper reader, DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
        {
            this.m_helper = new ProxyHelper(reader, userProfile);
        }

        /// <summary>
        /// A null segments collection yields a null collection, not an empty one.
        /// </summary>
        internal static SecondaryDataSectionCollection Create(IRSegments segments)
        {
            if (segments == null)
            {
                return null;
            }

            return new SecondaryDataSectionCollection(segments);
        }

        /// <summary>
        /// Returns null without reading from the stream when either argument is null, which also
        /// keeps ProxyHelper from running with a null profile.
        /// </summary>
        internal static SecondaryDataSectionCollection Create(global::Pivotal.Private.Core.StreamReaderHelper reader, DordeLix.Pivotal.Engine.Common.UserProfile userProfile)
        {
            if (userProfile == null || reader == null)
            {
                return null;
            }

            return new SecondaryDataSectionCollection(reader, userProfile);
        }
        #endregion


        #region private instance fields
        /// <summary>
        /// Assigned only in a constructor and never replaced; every public member forwards to it.
        /// </summary>
        private IHelper m_helper;
        #endregion


        #region internal instance properties
        /// <summary>
        /// Null when the collection was loaded from a stream.
        /// </summary>
        internal IRSegments IRSegments
        {
            get
            {
                return m_helper.IRSegments;
            }
        }
        #endregion
        #region public instance properties

        /// <summary>
        /// Gets the number of sections in this instance.
        /// </summary>
        public int Count
        {
            get
            {
                return m_helper.Count;
            }
        }

        /// <summary>
        /// Gets the section in this instance at the specified index.
        /// </summary>
        public SecondaryDataSection this[int index]
        {
            get
            {
                return m_helper[index];
            }
        }

        /// <summary>
        /// Gets the section in this instance identified by the specified ID.
        /// </summary>
        public SecondaryDataSection this[Id id]
        {
            get
            {
                return m_helper[id];
            }
        }

        /// <summary>
        /// Gets the section in this instance with the specified name.
        /// </summary>
        public SecondaryDataSection this[string name]
        {
            get
            {
                return m_helper[name];
            }
        }
        #endregion

        #region IEnumerable<Section> Members

        /// <summary>
        /// Returns an enumerator that iterates through all the sections in the collection.
        /// </summary>
        /// <returns>An enumerator that iterates through all the sections in the collection.</returns>
        public IEnumerator<SecondaryDataSection> GetEnumerator()
        {
            return m_helper.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Returns an enumerator that iterates through all the sections in the collection.
        /// </summary>
        /// <returns>An enumerator that iterates through all the sections in the collection.</returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            // Returns the same generic enumerator, so non-generic iteration yields the same
            // SecondaryDataSection objects.
            return m_helper.GetEnumerator();
        }

        #endregion

    }
}
