/*
 * Holds an ordered list of SearchParameter objects. The list is either built once from a COM
 * search's parameters or taken from a list the caller supplies. Count, the indexer and enumeration
 * all read that single list, and this class has no members to add or remove items.
 */
namespace DordeLix.Pivotal.Engine.Types.Searches
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    using global::Pivotal.Interop.Com;
    using global::Pivotal.Private.Common;

    /// <summary>
    /// Represents a read-only collection of SearchParameter objects.
    /// </summary>
    public class SearchParameterCollection : IEnumerable<SearchParameter>
    {
        #region Constructors and Destructors

        private SearchParameterCollection()
        {
        }

        private SearchParameterCollection(IRSearch search)
        {
            m_parameterCollection = new List<SearchParameter>();

            try
            {
                IRSearch4 search4 = search as IRSearch4;

                // Visits parameter indexes 0 to NumberParameters - 1 in order, so list positions
                // match the COM parameter indexes.
                for (int ix = 0; ix < search4.NumberParameters; ix++)
                {
                    IPrivate_SearchParameter searchParameter = (IPrivate_SearchParameter)search4.GetParameter(ix);

                    // Table-typed parameters become TableSearchParameter and every other type
                    // becomes ColumnSearchParameter, so callers can tell them apart by concrete
                    // class.
                    if (searchParameter.private_SearchParameterType == private_SearchParameterType.private_Table)
                    {
                        m_parameterCollection.Add(
                            TableSearchParameter.Create((IRSearchParameter)searchParameter));
                    }
                    else
                    {
                        m_parameterCollection.Add(ColumnSearchParameter.Create((IRSearchParameter)searchParameter));
                    }
                }
            }
            catch (COMException e)
            {
                // Converting here means a COM failure on any parameter aborts the whole build, and
                // no partly filled collection is returned.
                throw COMExceptionConverter.Convert(e);
            }
        }

        private SearchParameterCollection(IList<SearchParameter> parameters)
        {
            // Keeps the caller's list reference itself, so later changes the caller makes to that
            // list show through this collection.
            m_parameterCollection = parameters;
        }

        #endregion

        #region Fields

        // ReSharper disable once InconsistentNaming
        private IList<SearchParameter> m_parameterCollection;

        #endregion
        #region Other Members

        /// <summary>
        /// Both factories return null for null input instead of an empty collection, so callers
        /// must check for null.
        /// </summary>
        internal static SearchParameterCollection Create(IRSearch search)
        {
            if (search == null)
            {
                return null;
            }
            return new SearchParameterCollection(search);
        }
        internal static SearchParameterCollection Create(IList<SearchParameter> parameters)
        {
            if (parameters == null)
            {
                return null;
            }
            return new SearchParameterCollection(parameters);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the number of objects in the collection.
        /// </summary>
        /// <value>The number of objects in the collection.</value>
        public int Count
        {
            get
            {
                return m_parameterCollection.Count;
            }
        }

        #endregion

        #region Indexers

        /// <summary>
        /// Gets the SearchParameter by index.
        /// </summary>
        /// <value>The SearchParameter at the specified index.</value>
        /// <param name="index">An <see cref="int">integer</see> value between 0 and Count - 1.</param>
        public SearchParameter this[int index]
        {
            get
            {
                // Goes straight to the list, so an index outside 0 to Count - 1 raises the list's
                // own out-of-range exception.
                return m_parameterCollection[index];
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// See <see cref="IEnumerable{T}.GetEnumerator"/>
        /// </summary>
        public IEnumerator<SearchParameter> GetEnumerator()
        {
            return m_parameterCollection.GetEnumerator();
        }

        /// <summary>
        /// See <see cref="IEnumerable.GetEnumerator"/>
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_parameterCollection.GetEnumerator();
        }

        #endregion
    }
}
