/*
 * Holds the working state a formula evaluation runs against: the data set and its template, the
 * row and column being evaluated, and the stacks that nodes push text, values, columns and
 * compiled entries onto. A read of another table's value looks first in the template's own data
 * tables, then in a per-context cache, and only then asks the system proxy. Proxy answers are
 * cached for later calls until ClearDataValueCache empties the cache. The aggregate methods scan
 * the changed row's table and fold one value column into a result operand, using only rows whose
 * filter column matches an identifier. They act only on data change events that touch one of their
 * two columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.Database;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// Callers set DataSet and CurrentDataRow, and for change events CurrentChangeEventRow and
    /// CurrentChangeEventColumn, before calling the lookup or aggregate methods. The constructor
    /// sets none of these.
    /// </summary>
    internal class FormulaContext
    {
        internal FormulaContext(UserProfile userProfile, DataTemplate dataTemplate)
        {
            UserProfile = userProfile;
            PendingEventArgs = new Queue<EventArgs>();

            // Each stack starts with room for 16 entries; this is only an initial capacity, and
            // the stacks grow as needed.
            FormulaStack = new Stack<FormulaStackEntry>(16);
            ColumnStack = new Stack<Column>(16);
            TextStack = new Stack<string>(16);
            ValueStack = new Stack<FormulaOperand>(16);
            FormulaHintColumnStack = new FormulaHintColumnStack();

            DataTemplate = dataTemplate;
        }

        /// <summary>
        /// Must be set before GetGlobalDataValue or GetPrimaryKeyValue runs. The primary section's
        /// table is looked up under DataTemplate.Name, and each secondary section's table under its
        /// section name.
        /// </summary>
        internal DataSet DataSet { get; set; }
        internal DataRow CurrentDataRow { get; set; }
        /// <summary>
        /// When this is the same row as CurrentDataRow, every aggregate method treats the call as a
        /// non-data evaluation and returns without touching its result operand.
        /// </summary>
        internal DataRow CurrentChangeEventRow { get; set; }
        /// <summary>
        /// A null value lets any change in the event row's table trigger the aggregates. Otherwise
        /// the column must be one of the two columns an aggregate works on.
        /// </summary>
        internal DataColumn CurrentChangeEventColumn { get; set; }
        internal Queue<EventArgs> PendingEventArgs { get; private set; }
        internal DataTemplate DataTemplate { get; private set; }

        internal int TrackCount { get; set; }

        /// <summary>
        /// Settable, unlike the other stacks, so CompileComputationFormula can swap in a fresh
        /// stack and then put this one back.
        /// </summary>
        internal Stack<FormulaStackEntry> FormulaStack { get; set; }
        internal Stack<Column> ColumnStack { get; private set; }
        internal Stack<string> TextStack { get; private set; }
        internal Stack<FormulaOperand> ValueStack { get; private set; }
        internal FormulaHintColumnStack FormulaHintColumnStack { get; private set; }

        /// <summary>
        /// Each aggregate sets this to true once its event checks pass; nothing in this class sets
        /// it back to false.
        /// </summary>
        internal bool SetCalculatedValue { get; set; }

        internal UserProfile UserProfile { get; private set; }

        /// <summary>
        /// Reads through GetDataValue, so a pending edit on the current row wins over its stored
        /// value.
        /// </summary>
        internal object GetCurrentRowDataValue(string columnName, BaseType baseType)
        {
            return GetDataValue(CurrentDataRow, columnName, baseType);
        }

        internal object GetCurrentRowDataValue(Column column)
        {
            return GetCurrentRowDataValue(column.Name, column.DataType.BaseType);
        }

        /// <summary>
        /// Finds the value of column in the row of table whose primary key is rowId. It tries, in
        /// order, the primary section's single row, each matching secondary section, the cache, and
        /// finally the system proxy. Only the proxy result is cached, so values found in the data
        /// set are read again on each call and unsaved edits there show through.
        /// </summary>
        internal object GetGlobalDataValue(Table table, Column column, Id rowId)
        {
            // Is this row the "User" datasection row?
            if ((DataTemplate.PrimaryDataSection.Table.Id == table.Id) && DataSet.Tables[DataTemplate.Name].Columns.Contains(column.Name) && 
                    Id.Create(DataSet.Tables[DataTemplate.Name].Rows[0][DataTemplate.PrimaryDataSection.Table.PrimaryKeyColumn.Name]) == rowId)
            {
                // The primary section holds one row, row 0. It is used only when its table is the
                // requested table, it carries the column, and its key equals rowId.
                return GetDataValue(DataSet.Tables[DataTemplate.Name].Rows[0], column.Name, column.DataType.BaseType);
            }

            object value;

            // Is this row one of the "Toolbar" datasection rows?
            foreach (DataSection dataSection in DataTemplate.SecondaryDataSections)
            {
                // Secondary sections are matched by table name. A section whose data table lacks
                // the column is passed over, and a later section on the same table may still hold
                // the value.
                if ((dataSection.Table.Name == table.Name) && DataSet.Tables[dataSection.Name].Columns.Contains(column.Name))
                {
                    // Rows.Find needs a primary key on the data table, and the id is passed as its
                    // byte array. A null result moves the search on to the next section.
                    DataRow dataRow = DataSet.Tables[dataSection.Name].Rows.Find(rowId.ToByteArray());
                    if (dataRow != null)
                    {
                        return GetDataValue(dataRow, column.Name, column.DataType.BaseType);
                    }
                }
            }

            // Here the cache is keyed with the table's primary key column as the search column and
            // the requested column as the return column. This is the reverse of the pairing used
            // in GetPrimaryKeyValue.
            if (TryGetDataValueFromCache(table.PrimaryKeyColumn, rowId, column, out value))
            {
                return value;
            }

            // Have to retrieve the data from the system database
            value = UserProfile.SystemProxyHelper.GetDataValue(UserProfile, table.PrimaryKeyColumn,
                rowId, column);

            // Identifier values are turned into an Id before caching, so a later cache hit returns
            // the same form as a fresh read.
            if (column.DataType.BaseType == BaseType.Identifier)
            {
                value = Id.Create(value);
            }

            // A second call with the same rowId and column reads this entry instead of calling the
            // proxy again; an entry that already exists is not replaced.
            AddDataValueToCache(table.PrimaryKeyColumn, rowId, column, value);

            return value;
        }

        /// <summary>
        /// Returns the value of columnName in dataRow, shaped the way formulas expect for baseType.
        /// A row under edit is read at its Proposed version, so the pending value is seen before
        /// EndEdit commits it; other rows are read at Current.
        /// </summary>
        internal static object GetDataValue(DataRow dataRow, string columnName, BaseType baseType)
        {
            DataColumn dataColumn = dataRow.Table.Columns[columnName];
            DataRowVersion dataRowVersion = (dataRow.HasVersion(DataRowVersion.Proposed))
                ? DataRowVersion.Proposed
                : DataRowVersion.Current;
            object returnValue = dataRow[dataColumn, dataRowVersion];

            // If column type is an identifier, we need to deal with an edge case
            // where ID is stored as a zero length byte[] but should be returned
            // as a zero byte[8] array.
            if ((baseType == BaseType.Identifier) && (dataColumn.DataType == typeof(byte[])))
            {
                // This branch runs before the null check, so a DBNull in such a column also goes
                // through Id.Create.
                return Id.Create(returnValue);
            }

            // For every other base type, null and DBNull are returned unchanged.
            if ((returnValue == null) || (returnValue == DBNull.Value))
            {
                return returnValue;
            }

            switch (baseType)
            {
                case BaseType.Date:
                    {
                        DateTime date = (DateTime)returnValue;
                        // A Date value loses any time of day; a value already at midnight is
                        // returned as it is.
                        return ((date.TimeOfDay.Ticks == 0)) ? date : new DateTime(date.Year, date.Month, date.Day);
                    }

                case BaseType.Time:
                    {
                        DateTime time = (DateTime)returnValue;
                        // A time already on the fixed base day, with no milliseconds, is returned
                        // unchanged.
                        if ((time.Year == 1900) && (time.Month == 1) && (time.Day == 1) && (time.Millisecond == 0))
                        {
                            return time;
                        }

                        // Any other time is moved onto that base day and rounded to the nearest
                        // second. For example, 14:05:30.600 becomes 14:05:31, and 14:05:30.499
                        // becomes 14:05:30.
                        int milliseconds = time.Millisecond;
                        time = new DateTime(1900, 1, 1, time.Hour, time.Minute, time.Second);
                        if (milliseconds >= 500)
                        {
                            time = time.AddSeconds(1);
                        }

                        return time;
                    }

                default:
                    {
                        return returnValue;
                    }
            }
        }

        /// <summary>
        /// Compares two field values the way formulas treat equality for baseType. DBNull counts as
        /// null, and a null equals only another null.
        /// </summary>
        internal static bool AreEqual(BaseType baseType, object obj1, object obj2)
        {
            // Convert DBNull values to null
            if (obj1 == DBNull.Value)
            {
                obj1 = null;
            }

            if (obj2 == DBNull.Value)
            {
                obj2 = null;
            }

            if ((obj1 == null) || (obj2 == null))
            {
                return (obj1 == obj2);
            }

            switch (baseType)
            {
                // Identifiers are compared as the Id values Id.Create builds, using the Id ==
                // operator, so a raw stored value and an Id can match.
                case BaseType.Identifier:
                    {
                        return Id.Create(obj1) == Id.Create(obj2);
                    }

                case BaseType.VariableStDbString:
                case BaseType.FixedStDbString:
                    {
                        // Byte arrays compare by content. If neither value is a byte array, the
                        // values are compared with Equals below.
                        byte[] array1 = obj1 as byte[];
                        byte[] array2 = obj2 as byte[];
                        if (array1 != null)
                        {
                            return (array2 != null) && array1.SequenceEqual(array2);
                        }
                        else if (array2 != null)
                        {
                            return false;
                        }

                        break;
                    }
            }

            // Every other case, including two strings, falls back to Equals on the first value.
            // Boxed values of different types, such as an int and a double, are therefore unequal.
            return (obj1.Equals(obj2));
        }

        private FormulaContext()
        {
        }

        /// <summary>
        /// Drops every value fetched from the system proxy, so the next server lookup asks the
        /// proxy again.
        /// </summary>
        internal void ClearDataValueCache()
        {
            m_dataValueCache.Clear();
        }

        /// <summary>
        /// Looks up by return column id, then by search column id, then scans that list for a key
        /// equal to searchValue under object.Equals. The scan is linear in the number of values
        /// cached for that column pair.
        /// </summary>
        private bool TryGetDataValueFromCache(Column searchColumn, object searchValue, Column returnColumn, out object returnValue)
        {
            Dictionary<Id, List<KeyValuePair<object, object>>> searchColumnCache;
            List<KeyValuePair<object, object>> valueCache;
            if (m_dataValueCache.TryGetValue(returnColumn.Id, out searchColumnCache) &&
                    searchColumnCache.TryGetValue(searchColumn.Id, out valueCache))
            {
                foreach (KeyValuePair<object, object> keyValuePair in valueCache)
                {
                    if (object.Equals(keyValuePair.Key, searchValue))
                    {
                        returnValue = keyValuePair.Value;
                        return true;
                    }
                }
            }

            returnValue = null;
            return false;
        }

        private void AddDataValueToCache(Column searchColumn, object searchValue, Column returnColumn, object returnValue)
        {
            // Find search column cache.
            Dictionary<Id, List<KeyValuePair<object, object>>> searchColumnCache;
            // The two dictionary levels are created the first time a column pair is used.
            if (!m_dataValueCache.TryGetValue(returnColumn.Id, out searchColumnCache))
            {
                searchColumnCache = new Dictionary<Id, List<KeyValuePair<object, object>>>();
                m_dataValueCache.Add(returnColumn.Id, searchColumnCache);
            }

            // Find value cache.
            List<KeyValuePair<object, object>> valueCache;
            if (!searchColumnCache.TryGetValue(searchColumn.Id, out valueCache))
            {
                valueCache = new List<KeyValuePair<object, object>>();
                searchColumnCache.Add(searchColumn.Id, valueCache);
            }

            // Search within value cache for search value.
            foreach (KeyValuePair<object, object> keyValuePair in valueCache)
            {
                if (object.Equals(keyValuePair.Key, searchValue))
                {
                    return;
                }
            }

            // Cache search column, search value, and return value.
            valueCache.Add(new KeyValuePair<object, object>(searchValue, returnValue));
        }

        /// <summary>
        /// Finds the primary key of the row in table whose matchColumn equals matchValue under
        /// AreEqual, and returns the first hit. It checks the primary section's row first, then the
        /// non-deleted rows of each secondary section on that table. Only when checkServer is true
        /// does a miss fall back to the cache and then the system proxy; otherwise a miss returns
        /// null.
        /// </summary>
        internal Id GetPrimaryKeyValue(Table table, Column matchColumn, object matchValue, bool checkServer)
        {
            DataTable dataTable = DataSet.Tables[DataTemplate.Name];
            if ((DataTemplate.PrimaryDataSection.Table.Id == table.Id) && dataTable.Columns.Contains(matchColumn.Name))
            {
                DataRow dataRow = dataTable.Rows[0];
                if (AreEqual(matchColumn.DataType.BaseType, dataRow[matchColumn.Name], matchValue))
                {
                    return Id.Create(dataRow[DataTemplate.PrimaryDataSection.Table.PrimaryKeyColumn.Name]);
                }
            }

            foreach (DataSection dataSection in DataTemplate.SecondaryDataSections)
            {
                 dataTable = DataSet.Tables[dataSection.Name];
                if ((dataSection.Table.Name == table.Name) && dataTable.Columns.Contains(matchColumn.Name))
                {
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        // Deleted rows are skipped, since reading their current values throws.
                        if ((dataRow.RowState != DataRowState.Deleted) &&
                            AreEqual(matchColumn.DataType.BaseType, dataRow[matchColumn.Name], matchValue))
                        {
                            return Id.Create(dataRow[dataSection.Table.PrimaryKeyColumn.Name]);
                        }
                    }
                }
            }

            if (checkServer)
            {
                object returnValue;
                // This entry is cached under matchColumn as the search column and the key column
                // as the return column.
                if (TryGetDataValueFromCache(matchColumn, matchValue, table.PrimaryKeyColumn, out returnValue))
                {
                    return Id.Create(returnValue);
                }

                // The proxy result is turned into an Id and that Id is cached, so a cache hit and
                // a fresh fetch return the same form.
                Id id = Id.Create(UserProfile.SystemProxyHelper.GetDataValue(UserProfile, matchColumn, matchValue,
                    table.PrimaryKeyColumn));

                AddDataValueToCache(matchColumn, matchValue, table.PrimaryKeyColumn, id);

                return id;
            }

            return null;
        }

        /// <summary>
        /// Maps a data section name, which is also the name of its table in the data set, to the
        /// database table behind that section. An unknown name gives null.
        /// </summary>
        internal string GetDatabaseTableName(string dataTableName)
        {
            if (DataTemplate.PrimaryDataSection.Name == dataTableName)
            {
                return DataTemplate.PrimaryDataSection.Table.Name;
            }

            foreach (DataSection dataSection in DataTemplate.SecondaryDataSections)
            {
                if (dataSection.Name == dataTableName)
                {
                    return dataSection.Table.Name;
                }
            }

            return null;
        }

        /// <summary>
        /// Averages column1 over the non-deleted rows of the changed row's table whose column2
        /// holds the id in operand3, skipping rows where column1 is null or DBNull. Int and bool
        /// columns (true counts as 1) use integer division, so values 3 and 4 give 7 / 2 = 3. A
        /// double column gives 3.5 for the same values. No matching rows gives 0.
        /// </summary>
        internal void AggregateAverage(Column column1, Column column2, FormulaOperand operand3, FormulaOperand result)
        {
            if (column1 == null)
            {
                throw new ArgumentNullException("column1");
            }

            if (column2 == null)
            {
                throw new ArgumentNullException("column2");
            }

            if (operand3 == null)
            {
                throw new ArgumentNullException("operand3");
            }

            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            // CurrentChangeEventRow must be set before any aggregate runs, because its table is
            // read before the guard below compares it with CurrentDataRow.
            DataTable dataTable = CurrentChangeEventRow.Table;
            if (CurrentChangeEventRow == CurrentDataRow)
            {
                // This is not a data event, so we are calculating off the server and can ignore this call.
                return;
            }

            if ((CurrentChangeEventColumn != null) && ((dataTable != CurrentChangeEventColumn.Table) ||
                ((!(CurrentChangeEventColumn.ColumnName.Equals(column1.Name, StringComparison.OrdinalIgnoreCase))) &&
                (!(CurrentChangeEventColumn.ColumnName.Equals(column2.Name, StringComparison.OrdinalIgnoreCase)))))) 
            {
                // Only data change events that affect the formula source value should Evaluate this formula.
                // This would happen, for example, if the user change column 3 and this formula depends on column 9.
                return;
            }

            // The flag and the result type are set as soon as the event checks pass, even if a
            // column lookup below then returns early and leaves result.Value as it was.
            SetCalculatedValue = true;
            // The enum cast carries the BaseType number over unchanged, so the result type follows
            // the column's declared type.
            result.OperandType = (FormulaOperandType)column1.DataType.BaseType;

            // Each row's filter value is turned into an Id the same way and compared with ==, so
            // the filter works on identifiers only.
            Id value = Id.Create(operand3.Value);
            DataColumn filterDataColumn = dataTable.Columns[column2.Name];
            DataColumn dataColumn = dataTable.Columns[column1.Name];

            // If either column is missing from the changed row's table, the call ends here without
            // setting a value.
            if ((filterDataColumn == null) || (dataColumn == null))
            {
                return;
            }

            Type columnType = dataColumn.DataType;

            // Only int, double and bool columns can be averaged; any other type throws, with AVG
            // named in the message.
            if ((columnType != typeof(int)) && (columnType != typeof(double)) && (columnType != typeof(bool)))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    CoreResource.FormulaUnsupportedAggregateColumnType, columnType.ToString(), "AVG"));
            }

            int numTotal = 0;
            double doubleTotal = 0;
            int numRows = 0;

            foreach (DataRow dataRow in dataTable.Rows)
            {
                if (dataRow.RowState != DataRowState.Deleted)
                {
                    // As in GetDataValue, rows under edit are read at their Proposed version, so
                    // the aggregate includes pending edits.
                    DataRowVersion dataRowVersion = (dataRow.HasVersion(DataRowVersion.Proposed)) ? DataRowVersion.Proposed : DataRowVersion.Current;

                    object filterDataValue = dataRow[filterDataColumn, dataRowVersion];
                    object dataValue = dataRow[dataColumn, dataRowVersion];

                    if ((Id.Create(filterDataValue) == value) && (dataValue != null) && (dataValue != DBNull.Value))
                    {
                        ++numRows;

                        if (columnType == typeof(int))
                        {
                            numTotal += (int)dataValue;
                        }
                        else if (columnType == typeof(double))
                        {
                            doubleTotal += (double)dataValue;
                        }
                        else if (columnType == typeof(bool))
                        {
                            numTotal += ((bool)dataValue ? 1 : 0);
                        }
                    }
                }
            }

            if (columnType == typeof(double))
            {
                result.Value = (numRows > 0)
                    ? doubleTotal / numRows
                    : 0.00;
            }
            else
            {
                result.Value = (numRows > 0)
                    ? numTotal / numRows
                    : 0;
            }
        }

        /// <summary>
        /// Counts the non-deleted rows of the changed row's table whose column2 holds the id in
        /// operand3 and whose column1 is neither null nor DBNull. Any column type is accepted, and
        /// the result is typed Integer. The same event guards apply as in the other aggregates.
        /// </summary>
        internal void AggregateCount(Column column1, Column column2, FormulaOperand operand3, FormulaOperand result)
        {
            if (column1 == null)
            {
                throw new ArgumentNullException("column1");
            }

            if (column2 == null)
            {
                throw new ArgumentNullException("column2");
            }

            if (operand3 == null)
            {
                throw new ArgumentNullException("operand3");
            }

            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            DataTable dataTable = CurrentChangeEventRow.Table;
            if (CurrentChangeEventRow == CurrentDataRow)
            {
                // This is not a data event, so we are calculating off the server and can ignore this call.
                return;
            }

            if ((CurrentChangeEventColumn != null) && ((dataTable != CurrentChangeEventColumn.Table) ||
                ((!(CurrentChangeEventColumn.ColumnName.Equals(column1.Name, StringComparison.OrdinalIgnoreCase))) &&
                (!(CurrentChangeEventColumn.ColumnName.Equals(column2.Name, StringComparison.OrdinalIgnoreCase)))))) 
            {
                // Only data change events that affect the formula source value should Evaluate this formula.
                // This would happen, for example, if the user change column 3 and this formula depends on column 9.
                return;
            }

            SetCalculatedValue = true;
            result.OperandType = FormulaOperandType.Integer;

            Id value = Id.Create(operand3.Value);
            DataColumn filterDataColumn = dataTable.Columns[column2.Name];
            DataColumn dataColumn = dataTable.Columns[column1.Name];

            if ((filterDataColumn == null) || (dataColumn == null))
            {
                return;
            }

            int numRecords = 0;

            foreach (DataRow dataRow in dataTable.Rows)
            {
                if (dataRow.RowState != DataRowState.Deleted)
                {
                    DataRowVersion dataRowVersion = (dataRow.HasVersion(DataRowVersion.Proposed)) ? DataRowVersion.Proposed : DataRowVersion.Current;

                   object filterDataValue = dataRow[filterDataColumn, dataRowVersion];
                    object dataValue = dataRow[dataColumn, dataRowVersion];

                    // A row whose column1 is null is not counted even when its filter matches. For
                    // example, rows holding 5, null and 2 under the same id give a count of 2.
                    if ((Id.Create(filterDataValue) == value) && (dataValue != null) && (dataValue != DBNull.Value))
                    {
                        numRecords++;
                    }
                }
            }

            result.Value = numRecords;
        }

        /// <summary>
        /// Finds the largest column1 value among the non-deleted rows whose column2 holds the id in
        /// operand3, ignoring null and DBNull. Int, double, string and DateTime columns are
        /// supported, and strings compare case-insensitively in the user's culture. With no
        /// matching row, the result is DBNull.
        /// </summary>
        internal void AggregateMax(Column column1, Column column2, FormulaOperand operand3, FormulaOperand result)
        {
            if (column1 == null)
            {
                throw new ArgumentNullException("column1");
            }

            if (column2 == null)
            {
                throw new ArgumentNullException("column2");
            }

            if (operand3 == null)
            {
                throw new ArgumentNullException("operand3");
            }

            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            DataTable dataTable = CurrentChangeEventRow.Table;
            if (CurrentChangeEventRow == CurrentDataRow)
            {
                // This is not a data event, so we are calculating off the server and can ignore this call.
                return;
            }

            if ((CurrentChangeEventColumn != null) && ((dataTable != CurrentChangeEventColumn.Table) ||
                ((!(CurrentChangeEventColumn.ColumnName.Equals(column1.Name, StringComparison.OrdinalIgnoreCase))) &&
                (!(CurrentChangeEventColumn.ColumnName.Equals(column2.Name, StringComparison.OrdinalIgnoreCase)))))) 
            {
                // Only data change events that affect the formula source value should Evaluate this formula.
                // This would happen, for example, if the user change column 3 and this formula depends on column 9.
                return;
            }

            SetCalculatedValue = true;
            result.OperandType = (FormulaOperandType)column1.DataType.BaseType;

            Id value = Id.Create(operand3.Value);
            DataColumn filterDataColumn = dataTable.Columns[column2.Name];
            DataColumn dataColumn = dataTable.Columns[column1.Name];

            if ((filterDataColumn == null) || (dataColumn == null))
            {
                return;
            }

            Type columnType = dataColumn.DataType;

            if ((columnType != typeof(int)) && (columnType != typeof(double)) && (columnType != typeof(string)) &&
                (columnType != typeof(DateTime)))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    CoreResource.FormulaUnsupportedAggregateColumnType, columnType.ToString(), "MAX"));
            }

            // DBNull marks that no value has been taken yet; the first matching value is adopted
            // without any comparison.
            object maxValue = DBNull.Value;

            foreach (DataRow dataRow in dataTable.Rows)
            {
                if (dataRow.RowState != DataRowState.Deleted)
                {
                    DataRowVersion dataRowVersion = (dataRow.HasVersion(DataRowVersion.Proposed)) ? DataRowVersion.Proposed : DataRowVersion.Current;

                    object filterDataValue = dataRow[filterDataColumn, dataRowVersion];
                    object dataValue = dataRow[dataColumn, dataRowVersion];

                    if ((Id.Create(filterDataValue) == value) && (dataValue != null) && (dataValue != DBNull.Value))
                    {
                        if (maxValue == DBNull.Value)
                        {
                            maxValue = dataValue;
                        }
                        else if ((columnType == typeof(int)) && ((int)maxValue < (int)dataValue))
                        {
                            maxValue = (int)dataValue;
                        }
                        else if ((columnType == typeof(double)) && ((double)maxValue < (double)dataValue))
                        {
                            maxValue = (double)dataValue;
                        }
                        else
                        {
                            // This branch is reached for string and DateTime columns, and also for
                            // int or double values that are not larger than the current maximum;
                            // in the last case neither test below matches.
                            string stringValue = dataValue as string;
                            if ((columnType == typeof(string)) && (String.Compare((string)maxValue, stringValue, true,
                                UserProfile.CultureInfo) < 0))
                            {
                                maxValue = stringValue;
                            }
                            else if ((columnType == typeof(DateTime)) && ((DateTime)maxValue < (DateTime)dataValue))
                            {
                                maxValue = (DateTime)dataValue;
                            }
                        }
                    }
                }
            }

            result.Value = maxValue;
        }

        /// <summary>
        /// Works like AggregateMax with each comparison reversed, keeping the smallest matching
        /// value. With no matching row the result is DBNull, and bool columns throw with MIN named
        /// in the message.
        /// </summary>
        internal void AggregateMin(Column column1, Column column2, FormulaOperand operand3, FormulaOperand result)
        {
            if (column1 == null)
            {
                throw new ArgumentNullException("column1");
            }

            if (column2 == null)
            {
                throw new ArgumentNullException("column2");
            }

            if (operand3 == null)
            {
                throw new ArgumentNullException("operand3");
            }

            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            DataTable dataTable = CurrentChangeEventRow.Table;
            if (CurrentChangeEventRow == CurrentDataRow)
            {
                // This is not a data event, so we are calculating off the server and can ignore this call.
                return;
            }

            if ((CurrentChangeEventColumn != null) && ((dataTable != CurrentChangeEventColumn.Table) ||
                ((!(CurrentChangeEventColumn.ColumnName.Equals(column1.Name, StringComparison.OrdinalIgnoreCase))) &&
                (!(CurrentChangeEventColumn.ColumnName.Equals(column2.Name, StringComparison.OrdinalIgnoreCase)))))) 
            {
                // Only data change events that affect the formula source value should Evaluate this formula.
                // This would happen, for example, if the user change column 3 and this formula depends on column 9.
                return;
            }

            SetCalculatedValue = true;
            result.OperandType = (FormulaOperandType)column1.DataType.BaseType;

            Id value = Id.Create(operand3.Value);
            DataColumn filterDataColumn = dataTable.Columns[column2.Name];
            DataColumn dataColumn = dataTable.Columns[column1.Name];

            if ((filterDataColumn == null) || (dataColumn == null))
            {
                return;
            }

            Type columnType = dataColumn.DataType;

            if ((columnType != typeof(int)) && (columnType != typeof(double)) && (columnType != typeof(string)) &&
                (columnType != typeof(DateTime)))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    CoreResource.FormulaUnsupportedAggregateColumnType, columnType.ToString(), "MIN"));
            }

            // DBNull marks that no value has been taken yet; the first matching value is adopted
            // without any comparison.
            object minValue = DBNull.Value;

            foreach (DataRow dataRow in dataTable.Rows)
            {
                if (dataRow.RowState != DataRowState.Deleted)
                {
                    DataRowVersion dataRowVersion = (dataRow.HasVersion(DataRowVersion.Proposed)) ? DataRowVersion.Proposed : DataRowVersion.Current;

                    object filterDataValue = dataRow[filterDataColumn, dataRowVersion];
                    object dataValue = dataRow[dataColumn, dataRowVersion];

                    if ((Id.Create(filterDataValue) == value) && (dataValue != null) && (dataValue != DBNull.Value))
                    {
                        if (minValue == DBNull.Value)
                        {
                            minValue = dataValue;
                        }
                        else if ((columnType == typeof(int)) && ((int)minValue > (int)dataValue))
                        {
                            minValue = (int)dataValue;
                        }
                        else if ((columnType == typeof(double)) && ((double)minValue > (double)dataValue))
                        {
                            minValue = (double)dataValue;
                        }
                        else
                        {
                            string stringValue = dataValue as string;
                            // Case is ignored under UserProfile.CultureInfo, so "apple" and
                            // "Apple" compare equal and whichever is seen first is kept.
                            if ((columnType == typeof(string)) && (String.Compare((string)minValue, stringValue, true,
                                UserProfile.CultureInfo) > 0))
                            {
                                minValue = stringValue;
                            }
                            else if ((columnType == typeof(DateTime)) && ((DateTime)minValue > (DateTime)dataValue))
                            {
                                minValue = (DateTime)dataValue;
                            }
                        }
                    }
                }
            }

            result.Value = minValue;
        }

        /// <summary>
        /// Totals column1 over the non-deleted rows whose column2 holds the id in operand3,
        /// skipping null and DBNull values. A bool column counts each true as 1, so three matching
        /// rows holding true, false and true sum to 2. With no matching rows, the sum is 0.
        /// </summary>
        internal void AggregateSum(Column column1, Column column2, FormulaOperand operand3, FormulaOperand result)
        {
            if (column1 == null)
            {
                throw new ArgumentNullException("column1");
            }

            if (column2 == null)
            {
                throw new ArgumentNullException("column2");
            }

            if (operand3 == null)
            {
                throw new ArgumentNullException("operand3");
            }

            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            DataTable dataTable = CurrentChangeEventRow.Table;
            if (CurrentChangeEventRow == CurrentDataRow)
            {
                // This is not a data event, so we are calculating off the server and can ignore this call.
                return;
            }

            if ((CurrentChangeEventColumn != null) && ((dataTable != CurrentChangeEventColumn.Table) ||
                ((!(CurrentChangeEventColumn.ColumnName.Equals(column1.Name, StringComparison.OrdinalIgnoreCase))) &&
                (!(CurrentChangeEventColumn.ColumnName.Equals(column2.Name, StringComparison.OrdinalIgnoreCase)))))) 
            {
                // Only data change events that affect the formula source value should Evaluate this formula.
                // This would happen, for example, if the user change column 3 and this formula depends on column 9.
                return;
            }

            SetCalculatedValue = true;
            // The sum of a boolean column is a count, so its result is typed Integer rather than
            // Boolean.
            result.OperandType = (column1.DataType.BaseType == BaseType.Boolean)
                ? FormulaOperandType.Integer
                : (FormulaOperandType)column1.DataType.BaseType;

            Id value = Id.Create(operand3.Value);
            DataColumn filterDataColumn = dataTable.Columns[column2.Name];
            DataColumn dataColumn = dataTable.Columns[column1.Name];

            if ((filterDataColumn == null) || (dataColumn == null))
            {
                return;
            }

            Type columnType = dataColumn.DataType;

            // Only int, double and bool columns can be summed; any other type throws, with SUM
            // named in the message.
            if ((columnType != typeof(int)) && (columnType != typeof(double)) && (columnType != typeof(bool)))
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture,
                    CoreResource.FormulaUnsupportedAggregateColumnType, columnType.ToString(), "SUM"));
            }

            int numTotal = 0;
            double doubleTotal = 0;

            foreach (DataRow dataRow in dataTable.Rows)
            {
                if (dataRow.RowState != DataRowState.Deleted)
                {
                    DataRowVersion dataRowVersion = (dataRow.HasVersion(DataRowVersion.Proposed)) ? DataRowVersion.Proposed : DataRowVersion.Current;

                    object filterDataValue = dataRow[filterDataColumn, dataRowVersion];
                    object dataValue = dataRow[dataColumn, dataRowVersion];

                    if ((Id.Create(filterDataValue) == value) && (dataValue != null) && (dataValue != DBNull.Value))
                    {
                        if (columnType == typeof(int))
                        {
                            numTotal += (int)dataValue;
                        }
                        else if (columnType == typeof(double))
                        {
                            doubleTotal += (double)dataValue;
                        }
                        else if (columnType == typeof(bool))
                        {
                            numTotal += ((bool)dataValue ? 1 : 0);
                        }
                    }
                }
            }

            // Double columns return the double total; int and bool columns return the int total.
            if (columnType == typeof(double))
            {
                result.Value = doubleTotal;
            }
            else
            {
                result.Value = numTotal;
            }
        }

        /// <summary>
        /// Cache of proxy results, keyed first by return column id, then by search column id, and
        /// holding a list of (search value, result value) pairs. It is filled by GetGlobalDataValue
        /// and GetPrimaryKeyValue and emptied only by ClearDataValueCache.
        /// </summary>
        private Dictionary<Id, Dictionary<Id, List<KeyValuePair<object, object>>>> m_dataValueCache =
            new Dictionary<Id, Dictionary<Id, List<KeyValuePair<object, object>>>>();
    }
}
