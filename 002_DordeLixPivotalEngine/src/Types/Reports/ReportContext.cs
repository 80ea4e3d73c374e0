/*
 * Wraps a COM report context and passes report settings and Crystal parameters into it. Create
 * returns null for a null COM object. Otherwise the object is cast once to the private interface
 * and kept for every later call. Both SetContextInformation overloads send the context settings
 * first and the parameters afterwards, making one COM call per value, range or parameter string.
 */
using System;
using System.Collections.Generic;

namespace DordeLix.Pivotal.Engine.Types.Reports
{
    /// <summary>
    /// Internal class to be called by RDB.
    /// </summary>
    internal class ReportContext
    {
        private global::Pivotal.Interop.Com.IPrivate_ReportContext m_reportContext;

        private ReportContext()
        {
        }

        private ReportContext(global::Pivotal.Interop.Com.IRReportContext reportContext)
        {
            // The cast happens once here, so an object that lacks the private interface fails at
            // construction with InvalidCastException.
            m_reportContext = (global::Pivotal.Interop.Com.IPrivate_ReportContext)reportContext;
        }

        internal static ReportContext Create(global::Pivotal.Interop.Com.IRReportContext reportContext)
        {
            if (reportContext == null)
            {
                return null;
            }
            else
            {
                return new ReportContext(reportContext);
            }
        }

        internal global::Pivotal.Interop.Com.IPrivate_ReportContext IRReportContext
        {
            get
            {
                return m_reportContext;
            }
        }

        /// <summary>
        /// Called by RDB.
        /// </summary>
        public void SetContextInformation(
            ReportDestination destination, ReportFilter filter, ReportJoinType joinType, Object recordId, Object queryParameters, IList<ReportParameterValue> reportParameters)
        {
            // Context settings go in before any parameter is set.
            m_reportContext.private_SetContextInformation(destination, filter, joinType, recordId, queryParameters);
            foreach (ReportParameterValue parameter in reportParameters)
            {
                // A parameter with several values produces one SetCrystalParameter call per value,
                // all under the same name. Its ranges are sent after its values.
                foreach (Object value in parameter.Values)
                {
                    m_reportContext.SetCrystalParameter(parameter.Name, value);
                }
                foreach (ReportParameterRange range in parameter.Ranges)
                {
                    m_reportContext.SetCrystalRange(parameter.Name, range.MinValue, range.MaxValue, range.IncludeMin, range.IncludeMax);
                }
            }
        }

        /// <summary>
        /// Called by RDB. For internal use - retains compatibility with previous versions.
        /// </summary>
        public void SetContextInformation(
            String destination, String filter, String joinType, Object recordId, String searchCriteria, String queryParameters, String[] queryParametersArray, String reportParameters, String[] reportParametersArray)
        {
            m_reportContext.private_SetContextInformation2(destination, filter, joinType, recordId, searchCriteria, queryParameters, queryParametersArray);
            // The combined parameter string is passed only when it is non-empty. A null array is
            // skipped; otherwise each entry is passed separately, in array order.
            if (!String.IsNullOrEmpty(reportParameters))
            {
                m_reportContext.PassCrystalParameters(reportParameters);
            }
            if (reportParametersArray != null)
            {
                foreach (String reportParameter in reportParametersArray)
                {
                    m_reportContext.PassInCrystalParameter(reportParameter);
                }
            }
        }

    }
}
