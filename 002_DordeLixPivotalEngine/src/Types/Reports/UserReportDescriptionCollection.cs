using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine.Common;
using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;

namespace DordeLix.Pivotal.Engine.Types.Reports {

    /// <summary>
    /// Represents a collection of <see cref="UserReportDescription"/> objects.
    /// </summary>
    public class UserReportDescriptionCollection : IEnumerable<UserReportDescription> {

        /// <summary>
        /// Initializes a new instance of the <see cref="UserReportDescriptionCollection"/> class.
        /// </summary>
        private UserReportDescriptionCollection() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UserReportDescriptionCollection"/> class using the specified COM object.
        /// </summary>
        private UserReportDescriptionCollection(IRReportDescriptions reportDescriptions) {
            // The cast in SystemHelper requires the COM object to also implement
            // IPrivate_ReportDescriptions; an object that does not fails here with
            // InvalidCastException rather than at first use.
            m_helper = new SystemHelper(reportDescriptions);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UserReportDescriptionCollection"/> class using the specified deserialization stream
        /// and user.
        /// </summary>
        private UserReportDescriptionCollection(StreamReaderHelper reader, UserProfile userProfile) {
            // The whole collection is read eagerly from the stream in the constructor, so the
            // reader must be positioned at the count that starts this collection's data.
            m_helper = new ProxyHelper(reader, userProfile);
        }

        /// <summary>
        /// Returns an instance of the <see cref="UserReportDescriptionCollection"/> class using the specified COM object.
        /// If <c>null</c> is specified, the method returns <c>null</c>.
        /// </summary>
        internal static UserReportDescriptionCollection Create(IRReportDescriptions reportDescriptions) {
            // Returning null instead of an empty collection lets callers pass an absent COM
            // collection straight through; callers must check for null.
            if (reportDescriptions == null) {
                return null;
            }
            return new UserReportDescriptionCollection(reportDescriptions);
        }

        /// <summary>
        /// Returns an instance of the <see cref="UserReportDescriptionCollection"/> class using the specified deserialization stream
        /// and user.
        /// If <c>null</c> is specified, the method returns <c>null</c>.
        /// </summary>
        internal static UserReportDescriptionCollection Create(StreamReaderHelper reader, UserProfile userProfile) {
            // Either a missing reader or a missing user yields null, because ProxyHelper needs
            // both to rebuild each description and resolve its table.
            if (reader == null || userProfile == null) {
                return null;
            }
            return new UserReportDescriptionCollection(reader, userProfile);
        }

        /// <summary>
        /// Gets the underlying COM object that this object represents. If this object does not represent a COM object, then this property is <c>null</c>.
        /// </summary>
        internal IRReportDescriptions IRReportDescriptions {
            // Always null for a collection rebuilt from a stream, since ProxyHelper has no COM
            // object behind it.
            get { return m_helper.IRReportDescriptions; }
        }

        /// <summary>
        /// Gets the number of report descriptions in the collection.
        /// </summary>
        public int Count {
            get { return m_helper.Count; }
        }

        /// <summary>
        /// Gets the report description at the specified index in the collection.
        /// </summary>
        public UserReportDescription this[int index] {
            get { return m_helper[index]; }
        }

        /// <summary>
        /// Gets the report description with the specified name in the collection.
        /// </summary>
        public UserReportDescription this[string name] {
            get { return m_helper[name]; }
        }

        /// <summary>
        /// Gets the report description with the specified ID in the collection.
        /// </summary>
        public UserReportDescription this[Id id] {
            get { return m_helper[id]; }
        }

        /// <summary>
        /// Retrieves an enumerator to support <c>foreach</c> over the collection.
        /// </summary>
        public IEnumerator<UserReportDescription> GetEnumerator() {
            return m_helper.GetEnumerator();
        }

        /// <summary>
        /// Retrieves an enumerator to support <c>foreach</c> over the collection.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() {
            return m_helper.GetEnumerator();
        }

        /// <summary>
        /// Performs this collection's operations as implemented by the Pivotal System.
        /// </summary>
        private class SystemHelper : IHelper {

            /// <summary>
            /// Initializes a new instance of the <see cref="SystemHelper"/> class.
            /// </summary>
            internal SystemHelper(IRReportDescriptions reportDescriptions) {
                // Storing the private interface gives access to GetReportDescription, which the
                // name indexer uses instead of the public indexer.
                m_reportDescriptions = (IPrivate_ReportDescriptions)reportDescriptions;
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public IRReportDescriptions IRReportDescriptions {
                get { return m_reportDescriptions; }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public int Count {
                get {
                    try {
                        return m_reportDescriptions.Count;
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public UserReportDescription this[int index] {
                get {
                    try {
                        return UserReportDescription.Create(m_reportDescriptions[index]);
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public UserReportDescription this[string name] {
                get {
                    // A name that parses as an ID hex string is refused so that a name lookup is
                    // never confused with an ID lookup; use the Id indexer for IDs.
                    if (Id.IsIdHexString(name)) {
                        // STYLECOP: STARTERRORLINE
                        throw new ArgumentException(CoreResource.NameMustBeName, "name");
                        // STYLECOP: ENDERRORLINE
                    }

                    try {
                        // A missing report comes back as null, because
                        // UserReportDescription.Create maps a null COM result to null rather than
                        // throwing.
                        return UserReportDescription.Create(m_reportDescriptions.GetReportDescription(name));
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public UserReportDescription this[Id id] {
                get {
                    if (id == null) {
                        throw new ArgumentNullException("id");
                    }

                    try {
                        // The COM collection is keyed by the ID's byte array, so the Id must be
                        // converted before lookup.
                        return UserReportDescription.Create(m_reportDescriptions[id.ToByteArray()]);
                    }
                    catch (COMException e) {
                        throw COMExceptionConverter.Convert(e);
                    }
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public IEnumerator<UserReportDescription> GetEnumerator() {
                // Each COM item is wrapped lazily by UserReportDescription.Create as the
                // enumerator advances; only errors raised while obtaining the COM enumerator are
                // converted here.
                try {
                    // STYLECOP: STARTERRORLINE
                    return new GenericWrapperEnumerator<UserReportDescription, IRReportDescription>(new GenericWrapperEnumerator<UserReportDescription, IRReportDescription>.CreateDelegate(UserReportDescription.Create), m_reportDescriptions.GetEnumerator());
                    // STYLECOP: ENDERRORLINE
                }
                catch (COMException e) {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            private IPrivate_ReportDescriptions m_reportDescriptions;
        }

        /// <summary>
        /// Performs this collection's operations through remoting.
        /// </summary>
        private class ProxyHelper : IHelper {

            /// <summary>
            /// Initializes a new instance of the <see cref="ProxyHelper"/> class using the specified deserialization stream
            /// and user.
            /// </summary>
            internal ProxyHelper(StreamReaderHelper reader, UserProfile userProfile) {
                // The stream layout is a count followed by that many serialized descriptions; each
                // description must consume exactly its own bytes or the next one is misread.
                int count = reader.ReadInt();
                m_reports = new PivotalCollection<UserReportDescription>(count);
                for (int i = 0; i < count; i++) {
                    UserReportDescription d = UserReportDescription.Create(reader, userProfile);
                    // Each entry is registered under its index, name and Id so the three indexers
                    // of ProxyHelper find the same objects the COM collection would.
                    m_reports.Add(d, d.Name, d.Id);
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public IRReportDescriptions IRReportDescriptions {
                // A remoted collection has no underlying COM object, so callers that need one must
                // handle null.
                get { return null; }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public int Count {
                get {
                    return m_reports.Count;
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public UserReportDescription this[int index] {
                get {
                    return m_reports[index];
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public UserReportDescription this[string name] {
                get {
                    return m_reports[name];
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public UserReportDescription this[Id id] {
                get {
                    return m_reports[id];
                }
            }

            /// <summary>
            /// See parent interface.
            /// </summary>
            public IEnumerator<UserReportDescription> GetEnumerator() {
                return m_reports.GetEnumerator();
            }

            private PivotalCollection<UserReportDescription> m_reports;
        }

        /// <summary>
        /// Represents methods provided by a <see cref="UserReportDescriptionCollection"/> object that must be
        /// performed differently depending on whether the function is run by itself or through remoting.
        /// </summary>
        private interface IHelper {

            /// <summary>
            /// Gets the underlying COM object that this object represents. If this object does not represent a COM object, then this property is <c>null</c>.
            /// </summary>
            IRReportDescriptions IRReportDescriptions { get; }

            /// <summary>
            /// Gets the number of report descriptions in this collection.
            /// </summary>
            int Count { get; }

            /// <summary>
            /// Gets the report description with the specified index in this collection.
            /// </summary>
            UserReportDescription this[int index] { get; }

            /// <summary>
            /// Gets the report description with the specified name in this collection.
            /// </summary>
            UserReportDescription this[string name] { get; }

            /// <summary>
            /// Gets the report description with the specified ID in this collection.
            /// </summary>
            UserReportDescription this[Id id] { get; }

            /// <summary>
            /// Gets an enumerator for the collection of report descriptions.
            /// </summary>
            IEnumerator<UserReportDescription> GetEnumerator();
        }

        /// <summary>
        /// Holds methods to perform operations on this class.
        /// </summary>
        private IHelper m_helper;
    }
}
