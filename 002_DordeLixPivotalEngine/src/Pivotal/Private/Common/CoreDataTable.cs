using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using DordeLix.Pivotal.Engine;
using Pivotal.Interop.ADODBLib;
using Pivotal.Interop.Com;
using Pivotal.Private.Core;

namespace Pivotal.Private.Common
{
    /// <summary>
    /// Provides a DataTable implementation bound to an
    /// underlying ADO *Recordset.
    /// </summary>
    [Serializable]
    internal class CoreDataTable : DataTable, ISerializable
    {
        //Track whether Dispose has been called.
        private bool m_disposed;

        /// <summary>
        /// The underlying ADO recordset.
        /// </summary>
        private Recordset m_recordset;

        /// <summary>
        /// Allows us to query the recordset for deleted records.
        /// </summary>
        private IPrivate_Recordset m_rsWrapper;

        /// <summary>
        /// The bookmark column for this datatable.
        /// </summary>
        private DataColumn m_bookmarkColumn;

        /// <summary>
        /// Mapping from ADO field to datatable column.
        /// </summary>
        private Dictionary<Field, DataColumn> m_fieldsToColumns;

        /// <summary>
        /// Mapping from datatable column to ADO field.
        /// </summary>
        private Dictionary<DataColumn, Field> m_columnsToFields;

        /// <summary>
        /// Mapping from ADO field ordinal to datatable column.
        /// </summary>
        private DataColumn[] m_fieldOrdinalsToColumns;

        /// <summary>
        /// Holds CoreDataSetChangedEventArgs event arguments.
        /// </summary>
        private Queue<System.Data.DataColumnChangeEventArgs> m_pendingColumnChangedEvents;

        /// <summary>
        /// Identifies that OnRowAdded event was triggered inside ADO.NET.
        /// </summary>
        private bool m_selfRowAdd;

        /// <summary>
        /// Identifies that OnRowDelete event was triggered inside ADO.NET.
        /// </summary>
        private bool m_selfRowDelete;

        /// <summary>
        /// Identifies that OnColumnChanged event was triggered inside ADO.NET.
        /// </summary>
        private bool m_selfUpdate;

        /// <summary>
        /// Identifies whether a Resync is in progress.
        /// </summary>
        private bool m_loading;

        /// <summary>
        /// Identifies whether OnColumnChanged event is suppressed.
        /// </summary>
        private bool m_suppressEvents;

        #region Constructors

        /// <summary>
        /// Default constructor. This cannot be removed;
        /// otherwise you will get a VerificationException: Operation could destabilize the runtime
        /// during remoting scenarios.
        /// </summary>
        private CoreDataTable()
        {
        }

        /// <summary>
        /// Creates a new CoreDataTable based on the specified recordset.
        /// </summary>
        /// <remarks>
        /// Note that this constructor loads no rows into the datatable.
        /// </remarks>
        /// <param name="recordset">The ADO recordset.</param>
        /// <param name="name">The table name.</param>
        /// <param name="pkColName">The name of the primary key column.</param>
        internal CoreDataTable(Recordset recordset, string name, string pkColName)
            : base(name)
        {
            if (recordset == null)
            {
                throw new ArgumentNullException("recordset");
            }
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }

            try
            {
                m_rsWrapper = recordset as IPrivate_Recordset;

                // The bookmark filters passed to Select are built with the invariant culture, and
                // the table's comparisons and parsing use the same culture.
                this.Locale = System.Globalization.CultureInfo.InvariantCulture;
                
                m_recordset = recordset;
                m_loading = true;

                int fieldCount = m_recordset.Fields.Count;
                m_fieldsToColumns = new Dictionary<Field, DataColumn>(fieldCount);
                m_columnsToFields = new Dictionary<DataColumn, Field>(fieldCount);
                m_fieldOrdinalsToColumns = new DataColumn[fieldCount];
                // Runs while m_loading is true, so the overridden change handlers skip every row
                // the load adds, and nothing is written back to the recordset.
                m_bookmarkColumn = LoadRecordset(this, m_recordset, m_rsWrapper, pkColName, m_fieldsToColumns, m_columnsToFields, m_fieldOrdinalsToColumns);
                
                m_loading = false;

                m_pendingColumnChangedEvents = new Queue<System.Data.DataColumnChangeEventArgs>();
                // Attached only after loading, so LoadRecordset has to assign temporary keys
                // itself; from here on every row made by NewRow gets one.
                TableNewRow += new DataTableNewRowEventHandler(DataTableNewRowEventHandler);
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
        }

        #endregion

        #region Internal Members

        /// <summary>
        /// Gets the underlying ADO recordset.
        /// </summary>
        internal Recordset Recordset
        {
            get { return m_recordset; }
        }

        /// <summary>
        /// Gets or sets a value that identifies whether events are suppressed.
        /// </summary>
        internal bool SuppressEvents
        {
            get { return m_suppressEvents; }
            set { m_suppressEvents = value; }
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Loads a recordset into table.
        /// </summary>
        /// <param name="table">DataTable into which to load recordset.</param>
        /// <param name="recordset">Recordset to load.</param>
        /// <param name="privateRS">For plugins only: private recordset implementation by which to query deleted records.</param>
        /// <param name="pkColName">The name of the primary key column.</param>
        /// <param name="fieldsToColumns">CoreDataTable to initialize.</param>
        /// <param name="columnsToFields">CoreDataTable to initialize.</param>
        /// <param name="fieldOrdinalsToColumns">CoreDataTable to initialize.</param>
        /// <returns>Bookmark column of newly loaded recordset.</returns>
        private static DataColumn LoadRecordset(DataTable table, Recordset recordset,	IPrivate_Recordset privateRS, string pkColName,
            Dictionary<Field, DataColumn> fieldsToColumns, Dictionary<DataColumn, Field> columnsToFields, DataColumn[] fieldOrdinalsToColumns)
        {
            // Loads in two passes over the recordset. The first pass adds original values and then
            // accepts them. The second pass writes current values over them, so changed records
            // end up Modified and new records end up Added. Deleted ids are loaded and accepted
            // first and deleted last, so they end up Deleted.
            table.MinimumCapacity = recordset.RecordCount;
            
            table.BeginLoadData();

            Fields rsFields = recordset.Fields;
            for (int i = 0; i < rsFields.Count; i++)
            {
                Field field = rsFields[i];

                DataColumn column = table.Columns.Add(field.Name, AdoHelpers.AdoTypeToManagedType((int)field.Type));
                if (column.DataType == typeof(string) && field.DefinedSize > 0)
                {
                    column.MaxLength = field.DefinedSize;
                }
                if (column.DataType == typeof(DateTime))
                {
                    // ADO/SQL Server stores DateTime values without offset.
                    column.DateTimeMode = DataSetDateTime.Unspecified;
                }

                fieldsToColumns.Add(field, column);
                columnsToFields.Add(column, field);
                fieldOrdinalsToColumns[i] = column;
            }

            DataColumn bookmarkColumn = table.Columns.Add("@Bookmark", typeof(double));
            DataColumn primaryKeyColumn = null;
            if (!string.IsNullOrEmpty(pkColName))
            {
                primaryKeyColumn = table.Columns[pkColName];
                table.PrimaryKey = new DataColumn[] { primaryKeyColumn };
            }

            // load deletions
            List<DataRow> deletedRows = null;
            if (privateRS != null)
            {
                // Deleted records exist only as ids, so these rows carry just the primary key and
                // no bookmark.
                deletedRows = new List<DataRow>(privateRS.DeletedRecordIds.Count);
                foreach (object id in privateRS.DeletedRecordIds)
                {
                    DataRow deletedRow = table.NewRow();
                    deletedRow[primaryKeyColumn] = id;
                    table.Rows.Add(deletedRow);
                    deletedRows.Add(deletedRow);
                }
                // Accepting here makes the deleted rows Unchanged, so the Delete at the end of
                // this method can mark them Deleted instead of removing them.
                table.AcceptChanges();
            }

            int recordCount = recordset.RecordCount;
            if (recordCount > 0)
            {
                // load existing records with their original values
                recordset.MoveFirst();
                for (int i = 0; i < recordCount; i++)
                {
                    // New records have no original version, so this pass skips them and the second
                    // pass adds them.
                    int recordStatus = recordset.Status;
                    if (recordStatus != (int)RecordStatusEnum.adRecNew)
                    {
                        DataRow row = table.NewRow();
                        row[bookmarkColumn] = recordset.Bookmark;

                        if (recordStatus == (int)RecordStatusEnum.adRecUnmodified)
                        {
                            // GetRows reads the current record and moves past it, which is why
                            // this branch has no MoveNext.
                            object[,] rows = (object[,])recordset.GetRows(1, BookmarkEnum.adBookmarkCurrent, Type.Missing);
                            // The array has one column per field and a single record, so Length
                            // equals the field count. For 12 fields it is 12, indexed [0..11, 0].
                            for (int j = 0; j < rows.Length; j++)
                            {
                                row[fieldOrdinalsToColumns[j]] = rows[j, 0];
                            }
                        }
                        else
                        {
                            foreach (KeyValuePair<Field, DataColumn> fieldToColumn in fieldsToColumns)
                            {
                                // Modified records take OriginalValue here so that the second pass
                                // can turn the row Modified with the current values.
                                row[fieldToColumn.Value] = fieldToColumn.Key.OriginalValue;
                            }
                            recordset.MoveNext();
                        }

                        // A key still null would break the primary key constraint, so a temporary
                        // key fills it.
                        if (primaryKeyColumn != null && row.IsNull(primaryKeyColumn))
                        {
                            row[primaryKeyColumn] = Id.CreateTemporaryIdByteArray();
                        }

                        table.Rows.Add(row);
                    }
                    else
                    {
                        recordset.MoveNext();
                    }
                }
				
                // load changes and additions
                recordset.MoveFirst();
                // From here on, every assignment counts as a change against the accepted original
                // values.
                table.AcceptChanges();
                for (int i = 0; i < recordCount; i++)
                {
                    int recordStatus = recordset.Status;

                    // Unmodified records are already complete from the first pass and are only
                    // stepped over.
                    if (recordStatus != (int)RecordStatusEnum.adRecUnmodified)
                    {
                        object bookmark = recordset.Bookmark;
                        DataRow row;
                        if (recordStatus == ((int)RecordStatusEnum.adRecNew))
                        {
                            row = table.NewRow();
                        }
                        else
                        {
                            // Finds the row loaded in the first pass for this record by its
                            // bookmark. A modified record always has one, so [0] is present.
                            row = table.Select(string.Format(CultureInfo.InvariantCulture, "@Bookmark = {0}", bookmark))[0];
                        }

                        // As in the first pass, GetRows advances the cursor, so neither changed
                        // branch calls MoveNext.
                        object[,] rows = (object[,])recordset.GetRows(1, BookmarkEnum.adBookmarkCurrent, Type.Missing);
                        for (int j = 0; j < rows.Length; j++)
                        {
                            object value = rows[j, 0];
                            DataColumn column = fieldOrdinalsToColumns[j];
                            // A null key from the recordset would overwrite the temporary key
                            // assigned to the row.
                            if (!(column == primaryKeyColumn && value == DBNull.Value))
                            {
                                row[column] = value;
                            }
                        }

                        if (recordStatus == ((int)RecordStatusEnum.adRecNew))
                        {
                            row[bookmarkColumn] = bookmark;
                            if (primaryKeyColumn != null && row.IsNull(primaryKeyColumn))
                            {
                                row[primaryKeyColumn] = Id.CreateTemporaryIdByteArray();
                            }
                            table.Rows.Add(row);
                        }
                    }
                    else
                    {
                        recordset.MoveNext();
                    }
                }
				
                // Leaves the recordset on its first record after both passes.
                recordset.MoveFirst();
            }

            if (deletedRows != null)
            {
                foreach (DataRow row in deletedRows)
                {
                    row.Delete();
                }
            }

            table.EndLoadData();

            return bookmarkColumn;
        }

        /// <summary>
        /// Handles the OnColumnChanged event.
        /// Updates the underlying recordset.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnColumnChanged(System.Data.DataColumnChangeEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            if (!m_loading && !m_suppressEvents)
            {
                try
                {
                    if (!m_selfUpdate)
                    {
                        if (e.Row.RowState != System.Data.DataRowState.Detached)
                        {
                            PositionEnum position = m_recordset.AbsolutePosition;
                            // Only rows attached to the table have a recordset record and
                            // bookmark. Detached rows are written in one go when they are added.
                            m_recordset.Bookmark = e.Row[m_bookmarkColumn];
                            Field field = m_columnsToFields[e.Column];
                            object value = field.Value;
                            // Equals compares byte arrays by reference, so ValuesEqual adds a
                            // content comparison. The field is written only when the value really
                            // differs.
                            if (!value.Equals(e.ProposedValue) && !ValuesEqual(value, e.ProposedValue))
                            {
                                if (e.ProposedValue != null && !Convert.IsDBNull(e.ProposedValue))
                                {
                                    // Checked here so that an over-long value fails before the
                                    // recordset sees it. With MaxLength 50, a 51-character string
                                    // throws.
                                    if (e.Column.DataType == typeof(string) && e.Column.MaxLength > -1 && ((string)e.ProposedValue).Length > e.Column.MaxLength)
                                    {
                                        throw new ArgumentException(String.Format(CultureInfo.InvariantCulture, Pivotal.Core.CoreResource.StringTooLongForColumn, e.Column.ColumnName));
                                    }
                                    
                                    field.Value = e.ProposedValue;
                                }
                                else
                                {
                                    field.Value = DBNull.Value;
                                }
                            }
                            // Puts the cursor back where the caller left it, because the write
                            // moved it to this row's bookmark.
                            SetRecordsetPosition(position);

                            // Triggers or formulas may have changed other fields of this or other
                            // records. They are pulled in before this event is raised.
                            FormulaResync();
                        }

                        base.OnColumnChanged(e);

                        // Raises, in order, the column events that were queued while FormulaResync
                        // wrote values from the recordset.
                        CallPendingEventHandlers();
                    }
                    else
                    {
                        // m_selfUpdate means the value came from the recordset, so nothing is
                        // written back. The event is queued until the sync has finished.
                        EnqueueEvent(e);
					}
				}
				catch (COMException ce)
				{
                    // Queued events are dropped so that a later, unrelated flush does not raise
                    // them.
                    ClearEvents();
					Exception ex = COMExceptionConverter.Convert(ce);
					// The error is also kept on the row so that bound views can show it.
					e.Row.RowError = ex.ToString();
					throw ex;
 				}
				catch (Exception ex)
				{
                    ClearEvents();
					e.Row.RowError = ex.ToString();
					throw;
				}
			}
		}

		/// <summary>
		/// Handles the OnRowChanged event.
		/// Updates the underlying recordset when a row has been added.
		/// </summary>
		/// <param name="e">Event arguments.</param>
		protected override void OnRowChanged(System.Data.DataRowChangeEventArgs e)
		{
			if( e == null )
			{
				throw new ArgumentNullException("e");
			}

            if (!m_loading && !m_suppressEvents)
            {
                try
                {
                    if (e.Action == System.Data.DataRowAction.Add)
                    {
                        NewDataRowToRecordset(e.Row);
                    }

                    base.OnRowChanged(e);
                }
                catch (COMException ce)
                {
                    ClearEvents();
                    Exception ex = COMExceptionConverter.Convert(ce);
                    e.Row.RowError = ex.ToString();
                    throw ex;
                }
                catch (Exception ex)
                {
                    ClearEvents();
                    e.Row.RowError = ex.ToString();
                    throw;
                }
            }
        }

        /// <summary>
        /// Handles the OnRowDeleting event.
        /// Updates the underlying recordset when a new row has been deleted.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnRowDeleting(System.Data.DataRowChangeEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            if (!m_loading && !m_suppressEvents)
            {
                try
                {
                    // A row that is still Added is removed from the recordset before ADO.NET
                    // detaches it. After that its bookmark can no longer be read in OnRowDeleted.
                    if (e.Action == System.Data.DataRowAction.Delete && e.Row.RowState == System.Data.DataRowState.Added)
                    {
                        DeleteDataRowToRecordset(e.Row);
                    }

                    base.OnRowDeleting(e);
                }
                catch (COMException ce)
                {
                    ClearEvents();
                    Exception ex = COMExceptionConverter.Convert(ce);
                    e.Row.RowError = ex.ToString();
                    throw ex;
                }
                catch (Exception ex)
                {
                    ClearEvents();
                    e.Row.RowError = ex.ToString();
                    throw;
                }
            }
        }

        /// <summary>
        /// Handles the OnRowDeleted event.
        /// Updates the underlying recordset when a row has been Accepted deleted.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected override void OnRowDeleted(System.Data.DataRowChangeEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            if (!m_loading && !m_suppressEvents)
            {
                try
                {
                    // Added rows are Detached by now and were handled in OnRowDeleting. Other rows
                    // stay as Deleted and are handled here.
                    if (e.Action == System.Data.DataRowAction.Delete && e.Row.RowState != System.Data.DataRowState.Detached)
                    {
                        // Either a row has already been added to underlying recordset and deleted from datatable;
                        // or a row was deleted from the database, causing the datatable to resync deletions.
                        DeleteDataRowToRecordset(e.Row);
                    }

                    base.OnRowDeleted(e);
                }
                catch (COMException ce)
                {
                    ClearEvents();
                    Exception ex = COMExceptionConverter.Convert(ce);
                    e.Row.RowError = ex.ToString();
                    throw ex;
                }
                catch (Exception ex)
                {
                    ClearEvents();
                    e.Row.RowError = ex.ToString();
                    throw;
                }
            }
        }

        /// <summary>
        /// Assigns a temporary primary key to a newly created row.
        /// </summary>
        /// <param name="sender">Sender.</param>
        /// <param name="e">Event.</param>
        private void DataTableNewRowEventHandler(object sender, System.Data.DataTableNewRowEventArgs e)
        {
            try
            {
                // Only rows made through NewRow reach this handler, so rows built another way get
                // a key elsewhere.
                SetTemporaryPrimaryKey(e.Row);
            }
            catch (COMException ce)
            {
                ClearEvents();
                Exception ex = COMExceptionConverter.Convert(ce);
                e.Row.RowError = ex.ToString();
                throw ex;
            }
            catch (Exception ex)
            {
                ClearEvents();
                e.Row.RowError = ex.ToString();
                throw;
            }
        }

        /// <summary>
        /// Creates a new CoreDataRow from the indicated position in
        /// the recordset, and adds the new row to the CoreDataTable.
        /// </summary>
        /// <param name="bookmark">The bookmark position.</param>
        private void NewDataRowFromRecordset(double bookmark)
        {
			// Set while this table adds a record it pushed itself, so that record is not copied
			// back as a second row.
			if (!m_selfRowAdd)
			{
				m_recordset.Bookmark = bookmark;
								
                DataRow row = this.NewRow();
                object[,] rows = (object[,])m_recordset.GetRows(1, BookmarkEnum.adBookmarkCurrent, Type.Missing);
                for (int j = 0; j < rows.Length; j++)
                {
                    // Runs inside Resync with m_selfUpdate set, so these assignments are queued
                    // instead of written back.
                    row[m_fieldOrdinalsToColumns[j]] = rows[j, 0];
                }
                row[m_bookmarkColumn] = bookmark;
                SetTemporaryPrimaryKey(row);
				
				// Without this flag, OnRowChanged would push the row into the recordset again with
				// AddNew, giving a duplicate record.
				m_selfRowAdd = true;
				this.Rows.Add(row);
				m_selfRowAdd = false;
			}
		}

        /// <summary>
        /// Adds the specified row to the database.
        /// </summary>
        /// <param name="row">The new row to be added.</param>
        private void NewDataRowToRecordset(System.Data.DataRow row)
        {
			if (!m_selfRowAdd)
			{
                // One less than the column count, because the bookmark column is never sent.
                List<object> newFields = new List<object>(this.Columns.Count - 1);
                List<object> newValues = new List<object>(this.Columns.Count - 1);
                DataColumn primaryKeyColumn = GetPrimaryKeyColumn(this);                
                DataColumn temporarilyDecoupledPrimaryKeyColumn = null;
                // A temporary key exists only in the table, so it is kept out of AddNew and the
                // recordset assigns the real key.
                if (primaryKeyColumn != null && !row.IsNull(primaryKeyColumn) && Id.IsIdTemporary((byte[])row[primaryKeyColumn]))
                {
                    // New transient records are assigned temporary keys at the datatable-level only
                    // so they cannot participate in recordset relationships (ie the FK on another new record
                    // pointing back to this record's temporary PK).
                    temporarilyDecoupledPrimaryKeyColumn = primaryKeyColumn;
                }

                foreach (DataColumn column in this.Columns)
                {
                    // Null columns are left out so that the recordset applies its own defaults.
                    if (column != m_bookmarkColumn && column != temporarilyDecoupledPrimaryKeyColumn && !row.IsNull(column))
                    {
                        newFields.Add(column.ColumnName);
                        newValues.Add(row[column]);
                    }
                }
                	
				// Set in case the recordset reports the new record back, so
				// NewDataRowFromRecordset ignores it.
				m_selfRowAdd = true;
				try
				{
					// Passes Type.Missing when there are no values, which adds an empty record.
					m_recordset.AddNew(newFields.Count > 0 ? newFields.ToArray() : Type.Missing,
                        newValues.Count > 0 ? newValues.ToArray() : Type.Missing);
				}
				finally
				{
					m_selfRowAdd = false;
				}

                // The bookmark only becomes known after AddNew. Writing it with m_selfUpdate set
                // queues the column event instead of writing back to the recordset.
                m_selfUpdate = true;
                row[m_bookmarkColumn] = m_recordset.Bookmark;
                m_selfUpdate = false;

                CallPendingEventHandlers();

                FormulaResync();
            }
		}

        /// <summary>
        /// Deletes the specified row to the database.
        /// </summary>
        /// <param name="row">The new row to be deleted.</param>
        private void DeleteDataRowToRecordset(DataRow row)
        {
            if (!m_selfRowDelete)
            {
                // A Deleted row has only its original version, and an Added row has only its
                // current version, so whichever exists is read.
                DataRowVersion rowVersion = row.HasVersion(DataRowVersion.Original) ? DataRowVersion.Original : DataRowVersion.Current;

                // Saved before Delete because deleting the record moves the cursor.
                int savePosition = (int)m_recordset.AbsolutePosition;
                int saveCount = m_recordset.RecordCount;

                m_recordset.Bookmark = row[m_bookmarkColumn, rowVersion];
                m_selfRowDelete = true;
                try
                {
                    m_recordset.Delete(AffectEnum.adAffectCurrent);
                    DataColumn primaryKeyColumn = GetPrimaryKeyColumn(this);
                    // A temporary id was never in the database, so it is not recorded as a deleted
                    // record.
                    if (m_rsWrapper != null && primaryKeyColumn != null && !row.IsNull(primaryKeyColumn, rowVersion) && !Id.IsIdTemporary((byte[])row[primaryKeyColumn, rowVersion])) // Transient records should not be treated as deletions
                    {
                        m_rsWrapper.AddDeletedRecordId(row[primaryKeyColumn, rowVersion]);
                    }
                }
                finally
                {
                    m_selfRowDelete = false;
                }

                // A position below 1 is one of the negative ADO markers (unknown, BOF, EOF), and
                // it is restored as it was. Any position before the last stays valid after the
                // delete.
                if (savePosition < 1 || savePosition < saveCount)
                {
                    // Do nothing - the deleted record does not change the position of
                    // the records following it in the recordset.
                    SetRecordsetPosition((PositionEnum)savePosition);
                }
                else
                {
                    // We are deleting the last record.
                    // The user expects the record before this to become the new current record.
                    // ADO will automatically move the recordset to eof position.
                    // Hence, we subtract one from the saved position.
                    savePosition--;
                    // Deleting record 5 of 5 gives position 4, which is restored. Deleting record
                    // 1 of 1 gives 0, and the recordset is left where ADO put it.
                    if (savePosition < saveCount && savePosition > 0)
                    {
                        SetRecordsetPosition((PositionEnum)savePosition);
                    }
                }
                
                // Refresh the recordset instance to get the result of any triggers.
                FormulaResync();
            }
        }

        /// <summary>
        /// Forwards to CoreDataSet.FormulaResync, since we cannot call it within CoreDataTable class due to other dependencies.
        /// </summary>
        private void FormulaResync()
        {
            // When the table belongs to a CoreDataSet, the set resyncs all of its tables together.
            CoreDataSet set = this.DataSet as CoreDataSet;
            if (set != null)
            {
                set.FormulaResync();
            }
            else
            {
                FormulaResyncHelper();
            }
        }

        /// <summary>
        /// Do not call this function.  It is called by CoreDataSet.
        /// </summary>
        internal void FormulaResyncHelper()
        {
			// Now sync up the other fields in case a trigger set other fields to valid value.
            try
            {
                if (m_rsWrapper != null)
                {
                    object[] fieldChanged;
                    // Each entry holds a column name at [0], followed by the bookmarks of the
                    // records whose value for that field changed.
                    m_rsWrapper.private_GetFieldChanged(out fieldChanged);
                    if (fieldChanged != null)
                    {
                        // Writes made below are values coming from the recordset. Their column
                        // events are queued, and nothing is written back.
                        m_selfUpdate = true;
                        try
                        {
                            // Save the current record position
                            PositionEnum position = m_recordset.AbsolutePosition;
                        
                            // Grouping by bookmark moves the cursor once per record, and the sorted
                            // order visits records in bookmark order.
                            SortedDictionary<double, List<Field>> fieldsByBookmark = new SortedDictionary<double, List<Field>>(); 
                            foreach (object[] change in fieldChanged)
                            {
                                Field field = m_columnsToFields[this.Columns[(string)change[0]]];
                                for (int i = 1; i < change.Length; i++)
                                {
                                    double bookmark = (double)change[i];
                                    if (!fieldsByBookmark.ContainsKey(bookmark))
                                    {
                                        fieldsByBookmark.Add(bookmark, new List<Field>());
                                    }

                                    fieldsByBookmark[bookmark].Add(field);
                                }
                            }

                            DataColumn primaryKeyColumn = GetPrimaryKeyColumn(this);

                            foreach (KeyValuePair<double, List<Field>> fieldsToSync in fieldsByBookmark)
                            {
                                double bookmark = fieldsToSync.Key;
                                m_recordset.Bookmark = bookmark;

                                // Assumes that every changed record already has a row with that
                                // bookmark.
                                DataRow row = this.Select(string.Format(CultureInfo.InvariantCulture, "@Bookmark = {0}", bookmark))[0];
                            
                                foreach (Field field in fieldsToSync.Value)
                                {
                                    DataColumn column = m_fieldsToColumns[field];
                                    object value = field.Value;
                                    object originalValue = row[column];
                                
                                    if (!value.Equals(originalValue) && !ValuesEqual(value, originalValue))
                                    {
                                        if (!(column == primaryKeyColumn && value == DBNull.Value))
                                        {
                                            // Avoid newly committed recordset records with non-temporary PK creating duplicate
                                            // DataRows for the same recordset record.
                                            row[column] = value;
                                        }
                                    }
								}
							}

                            // Restore the original position
                            SetRecordsetPosition(position);
                        }
                        finally
                        {
                            // Cleared before the flush so that handlers can make their own edits,
                            // which are then written to the recordset.
                            m_selfUpdate = false;
                        }
                        CallPendingEventHandlers();
                    }
                }
            }
            catch (COMException ex)
            {
                ClearEvents();
                throw COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Do not call this function.  It is called by CoreDataSet.
        /// </summary>
        internal void Resync()
        {
			// Resync rows
            try
            {
                // Every value Resync writes comes from the recordset. The flag stops those writes
                // from going back and queues their events.
                m_selfUpdate = true;
                try
                {
                    int count = m_recordset.RecordCount;
                    if (count > 0)
                    {
                        PositionEnum position = m_recordset.AbsolutePosition;
                        DataColumn primaryKeyColumn = GetPrimaryKeyColumn(this);

                        // Holds every bookmark still in the recordset. The value records whether the
                        // bookmark already had a row.
                        SortedList<double, bool> bookmarks = new SortedList<double, bool>(count); 
                        m_recordset.MoveFirst();
                        for (int i = 0; i < count; i++)
                        {
                            double bookmark = (double)m_recordset.Bookmark;
                            DataRow[] rows = this.Select(string.Format(CultureInfo.InvariantCulture, "@Bookmark = {0}", bookmark));
                            if (rows.Length == 0)
                            {
                                bookmarks.Add(bookmark, false);
                                m_recordset.MoveNext();
                                continue;
                            }

                            // Update existing rows
                            bookmarks.Add(bookmark, true);
                            DataRow row = rows[0];
                            // GetRows advances the cursor, so this branch needs no MoveNext, unlike
                            // the branch above.
                            object[,] serverRow = (object[,])m_recordset.GetRows(1, BookmarkEnum.adBookmarkCurrent, Type.Missing);
                            for (int j = 0; j < serverRow.Length; j++)
                            {
                                DataColumn column = m_fieldOrdinalsToColumns[j];
                                object value = serverRow[j, 0];
                                object originalValue = row[column];
                                if (!value.Equals(originalValue) && !ValuesEqual(value, originalValue))
                                {
                                    if (!(column == primaryKeyColumn && value == DBNull.Value))
                                    {
                                        // Avoid newly committed recordset records with non-temporary PK creating duplicate
                                        // DataRows for the same recordset record.
                                        row[column] = value;
                                    }
                                }
                            }
                        }
						    
                        // Add new rows
                        foreach (KeyValuePair<double, bool> bmEntry in bookmarks)
                        {
                            // New records are added only after the scan. Adding them during the scan
                            // would move the cursor the loop relies on.
                            if (!bmEntry.Value)
                            {
                                NewDataRowFromRecordset(bmEntry.Key);
                            }
                        }

                        // Delete rows
                        List<DataRow> deletedRows = new List<DataRow>();
                        // Rows to delete are collected first, because Rows cannot change while it is
                        // being enumerated.
                        foreach (DataRow row in this.Rows)
                        {
                            if (row.RowState != DataRowState.Deleted)
                            {
                                double bookmark = (double)row[m_bookmarkColumn];
                                if (!bookmarks.ContainsKey(bookmark))
                                {
                                    deletedRows.Add(row);
                                }
                            }
                        }
                        // Stops DeleteDataRowToRecordset from deleting records that are already gone
                        // from the recordset.
                        m_selfRowDelete = true;
                        foreach (DataRow row in deletedRows)
                        {
                            row.Delete();
                        }
                        m_selfRowDelete = false;

                        // Restore recordset position
                        SetRecordsetPosition(position);
                    }

                    // Sync the cache in case it is brought up to date.
                    if (m_rsWrapper != null)
                    {
                        object[] fieldChanged;
                        // The rows were just read in full, so the changed-field list is fetched only
                        // to empty it. A later FormulaResync then does not apply it a second time.
                        m_rsWrapper.private_GetFieldChanged(out fieldChanged);
                    }
                }
                finally
                {
                    m_selfUpdate = false;
                }
                CallPendingEventHandlers();
            }
            catch (COMException ex)
            {
                ClearEvents();
                throw COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Call OnColumnChanged because we cannot call it within DataTable class.
        /// </summary>
        /// <param name="e">event args</param>
        internal void CallEventHandlers(System.Data.DataColumnChangeEventArgs e)
        {
            // Lets CoreDataSet raise queued events through the base handler, skipping the override
            // and its write to the recordset.
            if (!m_suppressEvents)
            {
                base.OnColumnChanged(e);
            }
        }

        /// <summary>
        /// Set current recordset position.
        /// </summary>
        /// <param name="position">Position to set.</param>
        private void SetRecordsetPosition(PositionEnum position)
        {
            switch (position)
            {
                case PositionEnum.adPosEOF:
                    // ADO has no direct move to EOF. Stepping past the last record gets there;
                    // with no records the recordset is already at EOF.
                    if (m_recordset.RecordCount > 0 && !m_recordset.EOF)
                    {
                        // Force to eof position
                        m_recordset.MoveLast();
                        m_recordset.MoveNext();
                    }
                    break;
                case PositionEnum.adPosBOF:
                    if (m_recordset.RecordCount > 0 && !m_recordset.BOF)
                    {
                        // Force to bof position
                        m_recordset.MoveFirst();
                        // Stepping before the first record is the only way to reach BOF.
                        m_recordset.MovePrevious();
                    }
                    break;
                // An unknown position cannot be restored, so the cursor stays where it is.
                case PositionEnum.adPosUnknown:
                    break;
                default:
                    if (m_recordset.RecordCount > 0)
                    {
                        // Setting AbsolutePosition on an empty recordset raises an error, so it is
                        // guarded.
                        m_recordset.AbsolutePosition = position;
                    }
                    break;
            }
        }

        /// <summary>
        /// Adds a new DataColumn event to the queue,
        /// to be called after the OnDataSetChanged event
        /// has been called for the DataSet.
        /// </summary>
        /// <param name="e">The myDataColumnEvent to be queued.</param>
        private void EnqueueEvent(System.Data.DataColumnChangeEventArgs e)
        {
            // While events are suppressed, nothing is queued, so nothing is raised later.
            if (!m_suppressEvents)
            {
                CoreDataSet set = this.DataSet as CoreDataSet;
                if (set != null)
                {
                    set.EnqueueEvent(this, e);
                }
                else
                {
                    m_pendingColumnChangedEvents.Enqueue(e);
                }
            }
        }

        /// <summary>
        /// Clears the queue of any pending DataColumn events.
        /// </summary>
        private void ClearEvents()
        {
            CoreDataSet set = this.DataSet as CoreDataSet;
            if (set != null)
            {
                set.ClearEvents();
            }
            else
            {
                m_pendingColumnChangedEvents.Clear();
            }
        }

        /// <summary>
        /// Calls the event handler of each DataColumn event
        /// in the queue, and then removes the event from the
        /// queue.
        /// </summary>
        private void CallPendingEventHandlers()
        {
            if (!m_suppressEvents)
            {
                CoreDataSet set = this.DataSet as CoreDataSet;
                if (set != null)
                {
                    set.CallPendingEventHandlers();
                }
                else
                {
                    while (m_pendingColumnChangedEvents.Count > 0)
                    {
                        base.OnColumnChanged(m_pendingColumnChangedEvents.Dequeue());
                    }
                }
            }
        }

        /// <summary>
        /// Set a temporary primary key values for a row if they exist.
        /// </summary>
        /// <param name="row">Row to update.</param>
        private static void SetTemporaryPrimaryKey(DataRow row)
        {
            DataColumn[] primaryKeyColumns = row.Table.PrimaryKey;
            // Only a single byte[] key gets a temporary id. Composite keys and keys of other types
            // are left alone.
            if (primaryKeyColumns != null && primaryKeyColumns.Length == 1)
            {
                DataColumn primaryKeyColumn = primaryKeyColumns[0];
                if ((primaryKeyColumn.DataType == typeof(byte[])) && row.IsNull(primaryKeyColumn))
                {
                    row[primaryKeyColumn] = Id.CreateTemporaryIdByteArray();
                }
            }
        }

        /// <summary>
        /// Get primary key column if it exists.
        /// </summary>
        /// <param name="dataTable">DataTable to query.</param>
        /// <returns>Primary key column if it exists; else null.</returns>
        internal static DataColumn GetPrimaryKeyColumn(DataTable dataTable)
        {
            DataColumn[] primaryKeyColumns = dataTable.PrimaryKey;
            // Returns null for composite keys or non-byte[] keys, and the callers then treat the
            // table as having no key.
            if (primaryKeyColumns != null && primaryKeyColumns.Length == 1 && primaryKeyColumns[0].DataType == typeof(byte[]))
            {
                return primaryKeyColumns[0];
            }

            return null;
        }

        /// <summary>
        /// Determines whether two byte[] instances have
        /// the same content.
        /// </summary>
        /// <param name="o1">Instance to compare.</param>
        /// <param name="o2">Instance to compare.</param>
        /// <returns>true or false.</returns>
        private static bool ValuesEqual(object o1, object o2)
        {
            // Returns false unless both values are byte arrays of equal length with equal bytes.
            // Callers try Equals first for all other types.
            byte[] a1 = o1 as byte[];
            byte[] a2 = o2 as byte[];
            if (a1 != null && a2 != null && a1.Length == a2.Length)
            {
                for (int i = 0; i < a1.Length; i++)
                {
                    if (a1[i] != a2[i])
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose of the instance.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    // Detaching the handler and dropping the references stops a disposed table
                    // from writing to the recordset.
                    this.TableNewRow -= new DataTableNewRowEventHandler(DataTableNewRowEventHandler);
                    m_recordset = null;
                    m_rsWrapper = null;
                }
                m_disposed = true;
            }
			
            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// Creates an instance of this type.
        /// </summary>
        /// <returns>New DataTable instance.</returns>
        protected override DataTable CreateInstance()
        {
            // Tables made by Clone or Copy are plain DataTables with the same invariant locale and
            // no recordset. The temporary table is disposed if setting up the locale fails.
            DataTable table = null;
            DataTable tempTable = new DataTable();
            try
            {
                tempTable.Locale = CultureInfo.InvariantCulture;
                table = tempTable;
                tempTable = null;
            }
            finally
            {
                if (tempTable != null)
                {
                    tempTable.Dispose();
                }
            }
            return table;
        }

        #region ISerializable Members

        /// <summary>
        /// Handles serialization. Serializes as an ADO *.NET DataTable instance.
        /// </summary>
        /// <param name="info">Serialization info instance.</param>
        /// <param name="context">Context.</param>
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }

            // Serialized as a plain DataTable, so a receiver gets a detached copy of the data with
            // no recordset or change tracking.
            info.SetType(typeof(DataTable));
            base.GetObjectData(info, context);
        }
        #endregion
    }
}
