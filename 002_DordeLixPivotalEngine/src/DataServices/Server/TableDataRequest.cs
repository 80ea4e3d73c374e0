/*
 * Holds a request to read rows from one table: which columns to return, extra columns derived from
 * foreign keys, sort order, an optional condition and a window of rows. The public constructor
 * sets the defaults: empty collections, start row 1 and a row limit of Int32.MaxValue. The
 * collections are exposed through get-only properties, so callers add to them in place. The static
 * Validate method then checks the whole request and throws ArgumentException on the first rule it
 * finds broken.
 */
using Pivotal.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DordeLix.Pivotal.Engine.Types.Database;

namespace DordeLix.Pivotal.Engine.DataServices.Server
{
    /// <summary>
    /// Defines a request for table data.
    /// </summary>
    public class TableDataRequest
    {
        //
        // Members
        //
        private Table m_table;

        /// <summary>
        /// Validate requires at least one entry, and every entry must belong to the same table as
        /// m_table.
        /// </summary>
        private Collection<Column> m_resultColumns;

        /// <summary>
        /// Each entry must be based on an Id-typed foreign key column that also appears among the
        /// result columns by name.
        /// </summary>
        private Collection<SupplementaryResultColumn> m_supplementaryResultColumns;

        private List<SortingColumn> m_sortColumns;

        private Condition m_condition;

        /// <summary>
        /// Counted from 1, so the default of 1 means the first row; the setter rejects anything
        /// lower.
        /// </summary>
        private int m_startRow;

        /// <summary>
        /// Int32.MaxValue is the default, so no practical limit applies until a caller sets one.
        /// </summary>
        private int m_maxRows;

        private bool m_ignorePermissions;

        private bool m_useSpecifiedCreateUserId;

        //
        // Constructors
        //

        private TableDataRequest()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TableDataRequest"/> class.
        /// </summary>
        public TableDataRequest(Table table)
        {
            if (table == null)
            {
                throw new ArgumentNullException("table");
            }

            m_table = table;
            // Creating every collection here means the collection properties never return null for
            // instances built by this constructor.
            m_resultColumns = new Collection<Column>();
            m_supplementaryResultColumns = new Collection<SupplementaryResultColumn>();
            m_sortColumns = new List<SortingColumn>();
            m_startRow = 1;
            m_maxRows = Int32.MaxValue;
        }

        //
        // Properties
        //
        /// <summary>
        /// Gets the <see cref="Table"/> for which data should be returned.
        /// </summary>
        public Table Table
        {
            get { return m_table; }
        }

        /// <summary>
        /// Gets the columns from the <see cref="Table"/> to be returned.
        /// </summary>
        public ICollection<Column> ResultColumns
        {
            // Returns the backing collection itself, not a copy, so additions made through this
            // property change the request that Validate later reads.
            get { return m_resultColumns; }
        }

        /// <summary>
        /// Gets the supplementary columns, if any, to add.
        /// </summary>
        public ICollection<SupplementaryResultColumn> SupplementaryResultColumns
        {
            get { return m_supplementaryResultColumns; }
        }

        /// <summary>
        /// Gets the list of columns to use to sort the results.
        /// </summary>
        public IList<SortingColumn> SortingColumns
        {
            get { return m_sortColumns; }
        }

        /// <summary>
        /// Gets or sets the <see cref="Condition"/> used to determine which rows will be returned.
        /// </summary>
        public Condition Condition
        {
            get { return m_condition; }
            set { m_condition = value; }
        }

        /// <summary>
        /// Gets or sets the first row in the results to return.
        /// </summary>
        public int StartRow
        {
            get { return m_startRow; }

            set
            {
                // Zero and negative values throw, so a start row of 0 is rejected rather than
                // treated as the first row.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                m_startRow = value;
            }
        }

        /// <summary>
        /// Gets or sets the most rows to return.
        /// </summary>
        public int MaxRows
        {
            get { return m_maxRows; }

            set
            {
                // The same lower bound of 1 applies, so a request cannot ask for zero rows.
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                m_maxRows = value;
            }
        }

        /// <summary>
        /// Gets or sets whether permissions should be ignored.
        /// </summary>
        public bool IgnorePermissions
        {
            get { return m_ignorePermissions; }
            set { m_ignorePermissions = value; }
        }

        internal bool UseSpecifiedCreateUserId
        {
            get { return m_useSpecifiedCreateUserId; }
            set { m_useSpecifiedCreateUserId = value; }
        }

        //
        // Methods
        //

        internal static void Validate(TableDataRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            // The public constructor already rejects a null table, but the parameterless
            // constructor leaves m_table unset, so the check is repeated here.
            if (request.Table == null)
            {
                throw new ArgumentException(
                  CoreResource.TableDataRequestInvalid, "request");
            }

            if (request.ResultColumns.Count == 0)
            {
                throw new ArgumentException(
                    CoreResource.TableDataRequestInvalid, "request");
            }

            // Collects the result column names case-insensitively; the supplementary column check
            // below uses this set, so "AccountId" and "accountid" count as the same column.
            HashSet<string> columnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Column column in request.ResultColumns)
            {
                // Tables are matched by Id rather than by reference, so two distinct Table objects
                // with the same Id pass.
                if (column.Table.Id != request.Table.Id)
                {
                    throw new ArgumentException(
                        CoreResource.ResultColumnTableMismatch, "request");
                }
                columnNames.Add(column.Name);
            }

            foreach (SupplementaryResultColumn supplementaryColumn in
                request.SupplementaryResultColumns)
            {
                if (supplementaryColumn.BaseColumn.Table.Id != request.Table.Id)
                {
                    throw new ArgumentException(
                        CoreResource.SupplementaryColumnTableMismatch, "request");
                }
                // The base column must be Id-typed and also a foreign key; a column failing either
                // test throws.
                if (supplementaryColumn.BaseColumn.DataType.BaseType != BaseType.Id
                    || !supplementaryColumn.BaseColumn.IsForeignKey)
                {
                    throw new ArgumentException(
                        CoreResource.SupplementaryColumnUnsupportedType, "request");
                }
                // Membership is tested only by name against the set built above, not by column
                // identity.
                if (!columnNames.Contains(supplementaryColumn.BaseColumn.Name))
                {
                    throw new ArgumentException(
                        CoreResource.SupplementaryColumnNotInResults, "request");
                }
            }

            foreach (SortingColumn sortColumn in request.SortingColumns)
            {
                if (sortColumn.Column.Table.Id != request.Table.Id)
                {
                    throw new ArgumentException(
                        CoreResource.SortColumnTableMismatch, "request");
                }
            }

            // A null condition skips these checks, and a FilterCondition passes without further
            // checks. A ColumnCondition is checked below, and any other condition type is
            // rejected.
            if (request.Condition != null && !(request.Condition is FilterCondition))
            {
                ColumnCondition condition = request.Condition as ColumnCondition;
                if (condition != null)
                {
                    if (condition.Column == null)
                    {
                        throw new ArgumentException(
                            CoreResource.ColumnConditionNullColumn, "request");
                    }
                    // An exact type comparison, so a null value or any value whose runtime type is
                    // not exactly Id, including a subclass, throws.
                    if (condition.Value == null || condition.Value.GetType() != typeof(Id))
                    {
                        throw new ArgumentException(
                            CoreResource.ColumnConditionInvalidValue, "request");
                    }
                    // Checked after the value so that a condition with a bad value reports that
                    // error first, even when its column is also from another table.
                    if (condition.Column.Table.Id != request.Table.Id)
                    {
                        throw new ArgumentException(
                            CoreResource.ColumnConditionTableMismatch, "request");
                    }
                }
                else
                {
                    throw new ArgumentException(
                        CoreResource.UnknownConditionType, "request");
                }
            }
        }
    }
}
