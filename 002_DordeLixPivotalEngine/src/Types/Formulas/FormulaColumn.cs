/*
 * Describes one formula column of a table: its names, base type, parsed formula nodes and the set
 * of other columns the formula depends on. The constructor validates the names and starts with an
 * empty dependency set, which AddTrackedColumn fills. FormulaNodes starts out null and must be
 * assigned before Equals or GetHashCode is called, because both read it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DordeLix.Pivotal.Engine;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    internal class FormulaColumn
    {
        #region Constructors

        private FormulaColumn()
        {
            // Forbid default constructor.
        }

        internal FormulaColumn(string name, string shortName, BaseType baseType, string tableName)
        {
            // Whitespace-only names are rejected as well as null or empty ones, and all three
            // cases raise ArgumentNullException.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException("name");
            }

            if (string.IsNullOrWhiteSpace(shortName))
            {
                throw new ArgumentNullException("shortName");
            }

            if (string.IsNullOrWhiteSpace(tableName))
            {
                throw new ArgumentNullException("tableName");
            }

            Name = name;
            ShortName = shortName;
            BaseType = baseType;
            TableName = tableName;
            // Each instance gets its own set, so dependencies added to one column never appear on
            // another.
            TrackedColumns = new HashSet<FormulaTrackedColumn>();
        }
        #endregion // Constructors

        #region Internal properties

        internal string Name { get; private set; }
        internal string ShortName { get; private set; }
        internal BaseType BaseType { get; private set; }
        internal string TableName { get; private set; }
        internal IList<FormulaNode> FormulaNodes { get; set; }
        internal ISet<FormulaTrackedColumn> TrackedColumns { get; private set; }

        #endregion // Internal properties

        #region Internal methods

        /// <summary>
        /// A dependency is skipped only when both its table name and its column name match this
        /// column. A column with the same name in another table is still tracked.
        /// </summary>
        internal void AddTrackedColumn(FormulaTrackedColumn trackedColumn)
        {
            // Don't add a column as a tracked dependency on itself. 
            if (TableName != trackedColumn.TableName || Name != trackedColumn.ColumnName)
            {
                TrackedColumns.Add(trackedColumn);
            }
        }
        #endregion // Internal methods

        #region Public methods

        /// <exclude />
        public override bool Equals(object obj)
        {
            var objAsFormulaColumn = obj as FormulaColumn;

            // TableName and ShortName play no part in equality. Nodes must match in order, but
            // tracked columns are compared as sets.
            return objAsFormulaColumn != null && Name == objAsFormulaColumn.Name &&
                   BaseType == objAsFormulaColumn.BaseType &&
                   FormulaNodes.SequenceEqual(objAsFormulaColumn.FormulaNodes) &&
                   TrackedColumns.SetEquals(objAsFormulaColumn.TrackedColumns);
        }

        /// <exclude />
        public override int GetHashCode()
        {
            // Only the counts of the node list and the set are used, so two instances that are
            // equal by Equals produce the same hash code.
            return Name.GetHashCode() + BaseType.GetHashCode() + FormulaNodes.Count +
                   TrackedColumns.Count;
        }
        #endregion // Public methods
    }
}
