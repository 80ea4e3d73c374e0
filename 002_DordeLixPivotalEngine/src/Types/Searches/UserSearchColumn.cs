namespace DordeLix.Pivotal.Engine.Types.Searches
{
    using System;

    using global::Pivotal.Interop.Com;

    /// <summary>
    /// Represents a column in a search results list.
    /// </summary>
    public class UserSearchColumn : SearchColumn
    {
        #region Constructors and Destructors

        private UserSearchColumn()
        {
        }

        private UserSearchColumn(IRResultsListField_ resultsListField)
            : base(resultsListField)
        {
        }

        private UserSearchColumn(SystemSearchColumn systemColumn)
            : base(systemColumn)
        {
        }

        #endregion

        #region Other Members

        internal static UserSearchColumn Create(IRResultsListField_ resultsListField)
        {
            if (resultsListField == null)
            {
                return null;
            }
            return new UserSearchColumn(resultsListField);
        }

        internal static UserSearchColumn Create(SystemSearchColumn systemColumn)
        {
            if (systemColumn == null)
            {
                return null;
            }
            return new UserSearchColumn(systemColumn);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets a value indicating whether this column is the default (Visible) column.
        /// </summary>
        /// <value>True if this column is the default; otherwise False.</value>
        public new SearchColumnType SearchColumnType
        {
            get
            {
                return base.SearchColumnType;
            }
            set
            {
                // DataSetOnly columns cannot be changed. Any value other than Visible clears Default.
                if (base.SearchColumnType == SearchColumnType.DataSetOnly)
                {
                    throw new InvalidOperationException();
                }

                Default = (value == SearchColumnType.Visible);
            }
        }

        /// <summary>
        /// Gets or sets the column sort type.
        /// </summary>
        /// <value>The column sort type.</value>
        public new SortType SortType
        {
            get
            {
                return base.SortType;
            }
            set
            {
                base.SortType = value;
            }
        }

        /// <summary>
        /// Gets or sets the column sort priority.
        /// </summary>
        /// <value>The column sort priority.</value>
        public new int SortPriority
        {
            get
            {
                return base.SortPriority;
            }
            set
            {
                base.SortPriority = value;
            }
        }

        /// <summary>
        /// Gets or sets the column ordinal value.
        /// </summary>
        /// <value>The column ordinal value.</value>
        public new int Ordinal
        {
            get
            {
                return base.Ordinal;
            }
            set
            {
                base.Ordinal = value;
            }
        }

        /// <summary>
        /// Gets or sets the width of the column.
        /// </summary>
        /// <value>The width of the column.</value>
        public new int Width
        {
            get
            {
                return base.Width;
            }
            set
            {
                base.Width = value;
            }
        }

        #endregion
    }
}
