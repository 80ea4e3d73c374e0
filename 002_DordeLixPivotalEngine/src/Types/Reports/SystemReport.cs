using DordeLix.Pivotal.Engine.Common;
using Pivotal.Core;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using Database = DordeLix.Pivotal.Engine.Types.Database;

namespace DordeLix.Pivotal.Engine.Types.Reports {
    /// <summary>
    /// Represents a system report such as <c>WORD.DOC</c> or <c>EXCEL.XLS</c>.
    /// The collection of system reports is retrieved from the corresponding <see cref="UserReportDescription"/>.
    /// </summary>
    public class SystemReport : Report {
        /// <summary>
        /// Initializes a new instance of the <see cref="SystemReport"/> class.
        /// </summary>
        private SystemReport() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemReport"/> class using the specified COM object.
        /// </summary>
        private SystemReport(IRReport report) {
            // Setting IRReport replaces the helper with a SystemHelper, so a report built by this
            // constructor always reads live from COM.
            IRReport = report;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemReport"/> class using the specified deserialization stream
        /// and user.
        /// </summary>
        private SystemReport(StreamReaderHelper reader, UserProfile userProfile)
            : base(reader, userProfile) {
        }

        /// <summary>
        /// Returns an instance of the <see cref="SystemReport"/> class using the specified COM object.
        /// If <c>null</c> is specified, the method returns <c>null</c>.
        /// </summary>
        internal static SystemReport Create(IRReport report) {
            // A null COM report maps to null so lookups in the collections can return null for a
            // missing report.
            if (report == null) {
                return null;
            }
            return new SystemReport(report);
        }

        /// <summary>
        /// Returns an instance of the <see cref="SystemReport"/> class using the specified deserialization stream
        /// and user.
        /// If <c>null</c> is specified, the method returns <c>null</c>.
        /// </summary>
        internal static SystemReport Create(StreamReaderHelper reader, UserProfile userProfile) {
            // Without both a reader and a user profile the base class cannot rebuild the report,
            // so null is returned instead.
            if (reader == null || userProfile == null) {
                return null;
            }
            return new SystemReport(reader, userProfile);
        }
    }
}
