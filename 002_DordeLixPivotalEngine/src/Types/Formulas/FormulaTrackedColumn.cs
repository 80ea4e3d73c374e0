/*
 * Describes a table column that a formula depends on, optionally reached through a foreign-key
 * column. The constructors set its four properties, and only private setters can change them
 * afterwards. Equals and GetHashCode compare all four properties, so equal entries collapse in
 * hash-based collections.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{

    internal class FormulaTrackedColumn
    {
        /// <summary>
        /// Every string starts empty rather than null, so Equals and GetHashCode can run on a
        /// default instance; BaseType keeps its default value.
        /// </summary>
        internal FormulaTrackedColumn()
        {
            TableName = string.Empty;
            ColumnName = string.Empty;
            ForeignKeyColumnName = string.Empty;
        }

        /// <summary>
        /// Empty and whitespace-only names are rejected as well as null, each with
        /// ArgumentNullException, and the foreign-key name is left empty.
        /// </summary>
        internal FormulaTrackedColumn(string tableName, string columnName, BaseType baseType)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                throw new System.ArgumentNullException("tableName");
            if (string.IsNullOrWhiteSpace(columnName))
                throw new System.ArgumentNullException("columnName");

            TableName = tableName;
            ColumnName = columnName;
            BaseType = baseType;
            ForeignKeyColumnName = string.Empty;
        }

        /// <summary>
        /// The foreign-key name is required here too, so a column reached through a key never
        /// equals the same column reached directly.
        /// </summary>
        internal FormulaTrackedColumn(string tableName, string columnName, string foreignKeyColumnName, BaseType baseType)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                throw new System.ArgumentNullException("tableName");
            if (string.IsNullOrWhiteSpace(columnName))
                throw new System.ArgumentNullException("columnName");
            if (string.IsNullOrWhiteSpace(foreignKeyColumnName))
                throw new System.ArgumentNullException("foreignKeyColumnName");

            TableName = tableName;
            ColumnName = columnName;
            BaseType = baseType;
            ForeignKeyColumnName = foreignKeyColumnName;
        }

        #region Properties

        internal string TableName { get; private set; }

        internal string ColumnName { get; private set; }

        internal BaseType BaseType { get; private set; }

        internal string ForeignKeyColumnName { get; private set; }

        #endregion

        public override bool Equals(object obj)
        {
            var col = obj as FormulaTrackedColumn;
            return
                col != null &&
                this.TableName == col.TableName &&
                this.ColumnName == col.ColumnName &&
                this.BaseType == col.BaseType &&
                this.ForeignKeyColumnName == col.ForeignKeyColumnName;
        }

        /// <summary>
        /// Summing the four hash codes gives equal objects equal hashes, and the addition wraps in
        /// the default unchecked context. Swapped table and column names produce the same hash but
        /// are still told apart by Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return
                this.TableName.GetHashCode() +
                this.ColumnName.GetHashCode() +
                this.BaseType.GetHashCode() +
                this.ForeignKeyColumnName.GetHashCode();
        }

    }
}
