using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.Reports
{
	/// <summary>
	///   Represents a collection of reports available from within an object model.
	///   This class cannot be created in code because there is no public constructor. Obtain
	///   it from the user profile instead. For example,
	/// 
	/// <code>
	///   UserReportCollection reports = profile.UserReports;
	/// </code>
	/// 
	///   returns a list of the user's accessible reports.
	/// </summary>
	public class UserReportCollection : IEnumerable<UserReport>
    {
        #region ~Private constructors and factories~
        // No public constructor

        /// <summary>
        ///   Prevent public construction.
        /// </summary>
        private UserReportCollection()
        {
            // Prevent public construction.
        }

        /// <summary>
        /// Wraps the COM collection. All lookups go to it, and COM errors are converted to engine
        /// exceptions.
        /// </summary>
        UserReportCollection(IRReports reports)
        {
            m_reports = reports;
        }

        internal static UserReportCollection Create(IRReports reports)
        {
            if (reports == null)
            {
                return null;
            }

            return new UserReportCollection(reports);
        }
        #endregion ~Private constructors and factories~

        internal IRReports IRReports
        {
            get { return m_reports; }
        }

        #region ~Public indexers~
        /// <summary>
        ///   Gets the number of reports in the collection.
        /// </summary>
        public Int32 Count
        {
            // Every access goes to the COM collection, so the count can change between calls.
            get
            {
                Int32 retVal = 0;
                try
                {
                    retVal = m_reports.Count;
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }

                return retVal;
            }
        }

        /// <summary>
        ///   Gets the report at the specified index.
        /// </summary>
        ///
        /// <param name="index">
        ///   The index of the report
        /// </param>
        /// 
        /// <exception cref="EngineException">
        ///   A Pivotal error has occurred.
        /// </exception>
        /// <exception cref="COMException">
        ///   A general error occurred.
        /// </exception>
        public UserReport this[
            Int32 index]
        {
            get
            {
                UserReport retVal = null;
                try
                {
                    // A missing entry comes back as null through UserReport.Create, unless the COM
                    // side throws instead.
                    retVal = UserReport.Create(m_reports[index]);
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }

                return retVal;
            }
        }

        /// <summary>
        ///   Gets the report with the matching name.
        /// </summary>
        ///
        /// <param name="name">
        ///   The name of the report.
        /// </param>
        /// 
        /// <exception cref="EngineException">
        ///   A Pivotal error has occurred.
        /// </exception>
        /// <exception cref="COMException">
        ///   A general error occurred.
        /// </exception>
        /// <exception cref="ArgumentException">
        ///   The name is invalid.
        /// </exception>
        public UserReport this[
            string name]
        {
            get
            {
                // A name that parses as a hex id is rejected. The COM indexer would read it as an
                // id, so lookups by id must use the Id overload.
                if (Id.IsIdHexString(name))
                {
                    throw new ArgumentException(CoreResource.NameMustBeName, "name");
                }
                UserReport retVal = null;
                try
                {
                    retVal = UserReport.Create(m_reports[name]);
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }

                return retVal;
            }
        }

        /// <summary>
        ///   Gets the report with the matching identifier.
        /// </summary>
        ///
        /// <param name="id">
        ///   The report identifier.
        /// </param>
        ///
        /// <exception cref="EngineException">
        ///   A Pivotal error has occurred.
        /// </exception>
        /// <exception cref="COMException">
        ///   A general error occurred.
        /// </exception>
        /// <exception cref="ArgumentNullException">
        ///   <paramref name="id"/> is <see langword="null" />.
        /// </exception>
        public UserReport this[Id id]
        {
            get
            {
                if (id == null)
                {
                    throw new ArgumentNullException("id");
                }
                UserReport retVal = null;
                try
                {
                    // The id is passed as its byte form, which selects the id lookup on the COM
                    // collection.
                    retVal = UserReport.Create(m_reports[id.ToByteArray()]);
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }

                return retVal;
            }
        }
        #endregion ~Public indexers~

        #region ~Public methods~
#pragma warning disable 1591
        public IEnumerator<UserReport> GetEnumerator()
        {
            try
            {
                // Each COM item is wrapped lazily as it is enumerated. COM failures that happen
                // during iteration are not covered by this catch.
                return new GenericWrapperEnumerator<UserReport, IRReport>
                    (UserReport.Create, m_reports.GetEnumerator());
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            try
            {
                return new GenericWrapperEnumerator<UserReport, IRReport>
                    (UserReport.Create, m_reports.GetEnumerator());
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
        }
#pragma warning restore 1591
        #endregion ~Public methods~

        #region ~Data Members~

        private IRReports m_reports;

        #endregion ~Data Members~
    }
}
