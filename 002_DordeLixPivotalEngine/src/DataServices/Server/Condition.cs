using System;
using System.Collections.Generic;

namespace DordeLix.Pivotal.Engine.DataServices.Server
{
    /// <summary>
    /// Represent a condition to be evalutated while selecting data from a table.
    /// </summary>
    /// <seealso cref="DataAccess"/>
    public abstract class Condition
    {
        /// <summary>
        /// The internal constructor keeps new condition kinds inside this assembly; outside code
        /// can only use ColumnCondition or FilterCondition.
        /// </summary>
        internal Condition()
        { }
    }

    /// <summary>
    /// Represents a primitive condition.
    /// </summary>
    public class ColumnCondition : Condition
    {
        /// <summary>
        /// Null after the parameterless constructor, and the setter does not check, so code that
        /// builds the query must not assume a column.
        /// </summary>
        private Types.Database.Column m_column;
        /// <summary>
        /// Null is allowed and stored as given; only the column is validated.
        /// </summary>
        private Object m_value;

        /// <summary>
        /// Creates a default instance of <see cref="ColumnCondition"/>.
        /// </summary>
        public ColumnCondition()
        { }
        /// <summary>
        /// Creates an instance of <see cref="ColumnCondition"/>.
        /// </summary>
        /// <param name="column">The <see cref="Types.Database.Column"/> to the public property <see cref="Column"/>.</param>
        /// <param name="value">The <see cref="Object"/> to the public property <see cref="Value"/>.</param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="column"/> is <c>null</c>.
        /// </exception>
        public ColumnCondition(Types.Database.Column column, Object value)
        {
            // The column is required, but the value is not checked, so a null comparison value
            // reaches Value unchanged.
            if (column == null)
            {
                throw new ArgumentNullException("column");
            }

            m_column = column;
            m_value = value;
        }

        /// <summary>
        /// Gets or sets a <see cref="Types.Database.Column"/> used for the condition.
        /// </summary>
        /// <remarks>
        /// The condition that this creates is satisfied against all rows in the result set where this column has the same value as the <see cref="Value"/> property.  
        /// </remarks>
        /// <example>
        /// If this property represents a column in a search table, then this condition would be met for all rows with the defined value. 
        /// If this property represents a column in a second table joined by a lookup table, this condition would be met for all rows 
        /// with the defined value, and further conditions would have to be met to search successfully, as a lookup on those rows 
        /// would find all the rows in the base table any number of matches of the value may exist
        /// </example>
        public Types.Database.Column Column
        {
            get { return m_column; }
            set { m_column = value; }
        }
        /// <summary>
        ///  Gets or sets an <see cref="Object"/> that represents the value used for comparison against the <see cref="Column"/>.
        /// </summary>
        public Object Value
        {
            get { return m_value; }
            set { m_value = value; }
        }
    }

    /// <summary>
    /// Represents a condition that is an instance of a search.
    /// </summary>
    public class FilterCondition : Condition
    {
        /// <summary>
        /// Null after the parameterless constructor and assignable to null through the setter; only
        /// the one-argument constructor rejects a missing search.
        /// </summary>
        private Types.Searches.Search m_search;
        /// <summary>
        /// Both constructors create the list, so ParameterValues is never null, even when no search
        /// is set.
        /// </summary>
        private List<Object> m_parameterValues;

        /// <summary>
        /// Creates a default instance of <see cref="FilterCondition"/>.
        /// </summary>
        public FilterCondition()
        {
            // Created here so callers can add parameter values before assigning Search.
            m_parameterValues = new List<object>();
        }
        /// <summary>
        /// Creates an instance of <see cref="FilterCondition"/>.
        /// </summary>
        /// <param name="search">The <see cref="Types.Searches.Search"/> to the public property <see cref="Search"/>.</param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="search"/> is <c>null</c>.
        /// </exception>
        public FilterCondition(Types.Searches.Search search)
        {
            if (search == null)
            {
                throw new ArgumentNullException("search");
            }
            m_search = search;
            m_parameterValues = new List<object>();
        }
        /// <summary>
        /// Gets or sets the <see cref="Types.Searches.Search"/> to evaluate.
        /// </summary>
        public Types.Searches.Search Search
        {
            get { return m_search; }
            set { m_search = value; }
        }
        /// <summary>
        /// Gets the collection of values to provide as the search parameters.
        /// </summary>
        public IList<Object> ParameterValues
        {
            // Read-only property returning the live list: callers fill parameters by adding to it,
            // and it cannot be swapped for another list. Its count is not checked against the
            // search's parameters.
            get { return m_parameterValues; }
        }
    }
}
