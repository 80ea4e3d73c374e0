using System;

namespace DordeLix.Pivotal.Engine.DataServices
{
    /// <summary>
    /// Represents a column and its sort direction.
    /// </summary>
    public class SortingColumn
    {
        /// <summary>
        /// The parameterless constructor leaves this null and the setter accepts null, so only the
        /// two-argument constructor guarantees a column is present.
        /// </summary>
        private Types.Database.Column m_column;
        /// <summary>
        /// Defaults to the enum's zero value when the parameterless constructor is used; the setter
        /// does not reject SortDirection.Unspecified either.
        /// </summary>
        private SortDirection m_direction;

        /// <summary>
        /// Creates a default instance of <see cref="SortingColumn"/>.
        /// </summary>
        public SortingColumn()
        { }

        /// <summary>
        /// Creates an instance of <see cref="SortingColumn"/>.
        /// </summary>
        /// <param name="column">The <see cref="Types.Database.Column"/> to the public property <see cref="Column"/>.</param>
        /// <param name="sortDirection">The <see cref="SortDirection"/> to the public property <see cref="SortDirection"/>.</param>
        /// <exception cref="System.ArgumentNullException">
        /// <paramref name="column"/> is <c>null</c>.
        /// </exception>
        /// <exception cref="System.ArgumentException">
        /// <paramref name="sortDirection"/> is equal to <see cref="SortDirection.Unspecified"/>.
        /// </exception>
        public SortingColumn(Types.Database.Column column, SortDirection sortDirection)
        {
            if (column == null)
            {
                throw new ArgumentNullException("column");
            }
            // Every sorted column must state a direction, so Unsorted is rejected here rather
            // than left for the query to interpret.
            if (sortDirection == SortDirection.Unsorted)
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.UnspecifiedSortDirection, "sortDirection");
            }

            m_column = column;
            m_direction = sortDirection;
        }

        /// <summary>
        /// Gets or sets the <see cref="Types.Database.Column"/> to sort by.
        /// </summary>
        public Types.Database.Column Column
        {
            get { return m_column; }
            set { m_column = value; }
        }

        /// <summary>
        /// Gets or sets the <see cref="SortDirection"/> to sort by.
        /// </summary>
        public SortDirection SortDirection
        {
            get { return m_direction; }
            set { m_direction = value; }
        }
    }
}
