using System;
using Pivotal.Interop.Com;
using DordeLix.Pivotal.Engine.Common;
using Pivotal.Private.Common;
using Pivotal.Private.Core;

namespace DordeLix.Pivotal.Engine.Types.Reports
{
    /// <summary>
    ///   Provides information about a <see cref="UserReport"/> describing
    ///   it to the user before its actual retrieval from the database.
    /// </summary>
    public class UserReportDescription : ReportDescription
    {
        #region ~Private constructors and factories~

        private UserReportDescription()
        {
            // Prevent public access.
        }

        /// <summary>
        /// Wraps a COM description. Null input is handled by Create, not here.
        /// </summary>
        UserReportDescription(IRReportDescription reportDescription)
            : base(reportDescription)
        { }

        UserReportDescription(StreamReaderHelper reader, UserProfile userProfile)
            : base(reader, userProfile)
        { }

        internal static UserReportDescription Create(IRReportDescription reportDescription)
        {
            if (reportDescription == null)
            {
                return null;
            }

            return new UserReportDescription(reportDescription);
        }

        /// <summary>
        /// Returns null when either argument is null, matching UserReport.Create.
        /// </summary>
        internal static UserReportDescription Create(StreamReaderHelper reader, UserProfile userProfile)
        {
            if (reader == null || userProfile == null)
            {
                return null;
            }

            return new UserReportDescription(reader, userProfile);
        }
        #endregion ~Private constructors and factories~

        #region ~Public properties~
        /// <summary>
        /// Gets a value indicating whether the report is a system report created by Pivotal.
        /// </summary>
        /// <value>
        /// <see langword="true"/> if the report is a system report; otherwise, <see langword="false"/>.
        /// </value>
        public bool IsReadOnly
        {
            get
            {
                return GetIsReadOnly();
            }
        }

        /// <summary>
        /// Gets the unique identifier (<see cref="Id"/>) of the user who created the report.
        /// </summary>
        /// <value>The unique identifier of the user who created the report.</value>
        public Id CreatedByUserId
        {
            get
            {
                return GetCreatedByUserId();
            }
        }

        /// <summary>
        /// Gets the employee name of the user who created the report.
        /// </summary>
        /// <value>The employee name of the user who created the report.</value>
        public String CreatedByEmployeeName
        {
            get
            {
                return GetCreatedByEmployeeName();
            }
        }
        # endregion
    }
}
