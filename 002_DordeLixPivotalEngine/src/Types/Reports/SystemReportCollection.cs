using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DordeLix.Pivotal.Engine.Common;
using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using Database = DordeLix.Pivotal.Engine.Types.Database;

namespace DordeLix.Pivotal.Engine.Types.Reports {
    /// <summary>
    /// Represents a collection of <see cref="SystemReport"/> objects.
    /// </summary>

    public class SystemReportCollection : IEnumerable<SystemReport> {
        /// <summary>
        /// Initializes a new instance of the <see cref="SystemReportCollection"/> class.
        /// </summary>
        private SystemReportCollection() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemReportCollection"/> class using the specified COM object.
        /// </summary>
        private SystemReportCollection(IRReports reports) {
            // Unlike the description collection, this class keeps only the COM object and has no
            // stream-based form.
            m_reports = reports;
        }

        /// <summary>
        /// Returns an instance of the <see cref="SystemReportCollection"/> class using the specified COM object.
        /// If <c>null</c> is specified, the method returns <c>null</c>.
        /// </summary>
        internal static SystemReportCollection Create(IRReports reports) {
            // Null input yields null, so a report description without system reports produces a
            // null collection, not an empty one.
            if (reports == null) {
                return null;
            }
            return new SystemReportCollection(reports);
        }

        /// <summary>
        /// Gets the underlying COM object that this object represents. If this object does not represent a COM object, then this property is <c>null</c>.
        /// </summary>
        internal IRReports IRReports {
            get { return m_reports; }
        }

        /// <summary>
        /// Gets the number of system reports in the collection.
        /// </summary>
        public int Count {
            get {
                try {
                    return m_reports.Count;
                }
                catch (COMException e) {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Gets the system report at the specified index in the collection.
        /// </summary>
        public SystemReport this[int index] {
            get {
                try {
                    return SystemReport.Create(m_reports[index]);
                }
                catch (COMException e) {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Gets the system report with the specified name in the collection.
        /// </summary>
        public SystemReport this[string name] {
            get {
                // An ID hex string passed as a name is refused; lookups by ID must go through the
                // Id indexer.
                if (Id.IsIdHexString(name)) {
                    // STYLECOP: STARTERRORLINE
                    throw new ArgumentException(CoreResource.NameMustBeName, "name");
                    // STYLECOP: ENDERRORLINE
                }


                try {
                    // The COM indexer is called with the name string here, while the Id indexer
                    // below passes a byte array.
                    return SystemReport.Create(m_reports[name]);
                }
                catch (COMException e) {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Gets the system report with the specified ID in the collection.
        /// </summary>
        public SystemReport this[Id id] {
            get {
                if (id == null) {
                    throw new ArgumentNullException("id");
                }

                try {
                    // The COM collection expects the ID as a byte array, not as an Id object.
                    return SystemReport.Create(m_reports[id.ToByteArray()]);
                }
                catch (COMException e) {
                    throw COMExceptionConverter.Convert(e);
                }
            }
        }

        /// <summary>
        /// Retrieves an enumerator to support <c>foreach</c> over the collection.
        /// </summary>
        public IEnumerator<SystemReport> GetEnumerator() {
            // Items are converted to SystemReport one at a time during enumeration; a null COM
            // item becomes null.
            try {
                // STYLECOP: STARTERRORLINE
                return new GenericWrapperEnumerator<SystemReport, IRReport>(new GenericWrapperEnumerator<SystemReport, IRReport>.CreateDelegate(SystemReport.Create), m_reports.GetEnumerator());
                // STYLECOP: ENDERRORLINE
            }
            catch (COMException e) {
                throw COMExceptionConverter.Convert(e);
            }
        }

        /// <summary>
        /// Retrieves an enumerator to support <c>foreach</c> over the collection.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() {
            // The non-generic enumerator builds the same wrapper as the generic one, so both forms
            // of foreach see identical items.
            try {
                // STYLECOP: STARTERRORLINE
                return new GenericWrapperEnumerator<SystemReport, IRReport>(new GenericWrapperEnumerator<SystemReport, IRReport>.CreateDelegate(SystemReport.Create), m_reports.GetEnumerator());
                // STYLECOP: ENDERRORLINE
            }
            catch (COMException e) {
                throw COMExceptionConverter.Convert(e);
            }
        }

        /// <summary>
        /// Holds the underlying COM object.
        /// </summary>
        private IRReports m_reports;
    }
}
