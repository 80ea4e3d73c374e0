using DordeLix.Pivotal.Engine.Types.Database;
using System;
using System.Collections.Generic;

namespace DordeLix.Pivotal.Engine.DataServices
{
    /// <summary>
    /// Represents a request for descriptors
    /// </summary>
    public class DescriptorRequest
    {
        #region Private fields

        private Table m_table;
        private Id m_startId;
        private string m_startPrefix;
        private int m_maxCount;
        private Id m_searchId;
        private SortDirection m_sortDirection = SortDirection.Ascending;
        private RetrievalDirection m_retrievalDirection = RetrievalDirection.Succeeding;
        private IList<object> m_searchParameterValues = new List<object>();

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public DescriptorRequest()
        {
            // A request always asks for at least one item, matching the rule enforced by the other
            // constructor and by MaxCount.
            m_maxCount = 1;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="table"></param>
        /// <param name="startId"></param>
        /// <param name="startPrefix"></param>
        /// <param name="maxCount"></param>
        public DescriptorRequest(Table table, Id startId, string startPrefix, int maxCount)
        {
            // Only this constructor requires a table, so a request made with the default
            // constructor has a null Table until one is assigned.
            if (table == null)
            {
                throw new ArgumentNullException("table");
            }

            // Zero or negative counts are rejected here and in the MaxCount setter, so MaxCount is
            // never below 1.
            if (maxCount < 1)
            {
                throw new ArgumentOutOfRangeException("maxCount");
            }

            m_table = table;
            // StartId and StartPrefix are not checked, so either may be left empty and callers
            // decide which one sets the starting point.
            m_startId = startId;
            m_startPrefix = startPrefix;
            m_maxCount = maxCount;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Table
        /// </summary>
        public Table Table
        {
            get { return m_table; }
            set { m_table = value; }
        }

        /// <summary>
        /// Starting object
        /// </summary>
        public Id StartId
        {
            get { return m_startId; }
            set { m_startId = value; }
        }

        /// <summary>
        /// Starting prefix
        /// </summary>
        public string StartPrefix
        {
            get { return m_startPrefix; }
            set { m_startPrefix = value; }
        }

        /// <summary>
        /// Maximum number of items to retrieve
        /// </summary>
        public int MaxCount
        {
            get { return m_maxCount; }
            set
            {
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                m_maxCount = value;
            }
        }

        /// <summary>
        /// Sort direction
        /// </summary>
        public SortDirection SortDirection
        {
            get { return m_sortDirection; }
            set
            {
                // Unsorted is refused so that a request always carries a concrete sort order,
                // Ascending by default.
                if (value == SortDirection.Unsorted)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                m_sortDirection = value;
            }
        }

        /// <summary>
        /// Retrieval direction
        /// </summary>
        /// <remarks>
        /// Defines the records that are eligible for retrieval by an 
        /// instance of the DescriptorRequest class. The default value of 
        /// Succeeding specifies that the DescriptorRequest instance is to
        /// begin retrieval with the record specified by the starting IDs 
        /// and then (optionally) adjacent succeeding records. A value of 
        /// Preceding specifies that the DescriptorRequest is to begin 
        /// retrieval with the starting IDs and then (optionally) adjacent 
        /// preceding records. A value of Both specifies that the 
        /// DescriptorRequest is to begin retrieval with the starting IDs and
        /// then (optionally) adjacent preceding and succeeding records. 
        /// </remarks>
        public RetrievalDirection RetrievalDirection
        {
            get { return m_retrievalDirection; }
            set
            {
                // Unspecified is refused so that a request always carries a concrete direction,
                // Succeeding by default.
                if (value == RetrievalDirection.Unspecified)
                {
                    throw new ArgumentOutOfRangeException("value");
                }

                m_retrievalDirection = value;
            }
        }

        /// <summary>
        /// Optional Id of search to apply on descriptor retrieval
        /// </summary>
        public Id SearchId
        {
            get { return m_searchId; }
            // Left unset when no search is applied, in which case SearchParameterValues is not
            // meant to carry values.
            set { m_searchId = value; }
        }

        /// <summary>
        /// Optional search parameter values used for dynamic and parametric search
        /// </summary>
        public IList<object> SearchParameterValues
        {
            // The list exists from construction and has no setter, so callers add parameter values
            // to it in place rather than replacing it.
            get { return m_searchParameterValues; }
        }

        #endregion
    }
}
