using System.Data;
using System.Threading.Tasks;
using System.Collections.Generic;
using DordeLix.Pivotal.Engine.Diagnostics;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.Searches;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using System;
using System.Runtime.InteropServices;
using Pivotal.Private.Common;
using Pivotal.Core;
using Pivotal.Interop.ADODBLib;
using Pivotal.Interop.Com;
using Recordset = Pivotal.Interop.ADODBLib.Recordset;
namespace DordeLix.Pivotal.Engine.DataServices
{
    /// <summary>
    /// Base for the middle-tier data service. Every public entry point opens a MiddleTier work type
    /// on the profiler, then passes the call to an abstract or virtual member. COM failures are
    /// converted before they leave this class.
    /// </summary>
    public abstract class DataService
    {
        // The following abstract members relay the user requests to the actual data service based
        // on the actual implementation:

        // Descriptors are a special concept in LME. The descriptor request will specify what descriptors
        // are needed and the DataService will enumerate them as best it can. Some descriptors require
        // a current data context to be sent in the request. That's where the use of the passed template 
        // comes into play.
        public abstract DescriptorDictionary LoadDescriptors(DescriptorRequest request);
            
        // Calculation Methods are executed server side to calculate parameters for templates and it
        // will then call the data service to retrieve the appropriate data to send back to the client.
        // The same composite template is used by the calculation method to determine what is needed.
        public abstract DataSet RetrieveDataAndTemplate(string taskName, string methodName, 
             ref object[] calculationParameters, ParameterList templateParameters,
            out DataTemplate calculatedTemplate);

        public abstract Task<(DataSet dataSet, object[] calculationParameters, DataTemplate calculatedTemplate)>
            RetrieveDataAndTemplateAsync(string taskName, string methodName, object[] calculationParameters,
                ParameterList templateParameters);
        
        // Unsaved mail merges are executed on the middle tier, but are filled from the copies of
        // data in the calling context.
        internal abstract DataTable LoadUnsavedMailMergeData(UserMailMerge mailMerge, MailMergeFilterType filterType,
                                                             Id id, object[] parameters);

        internal abstract Task<DataTable> LoadUnsavedMailMergeDataAsync(UserMailMerge mailMerge,
            MailMergeFilterType filterType, Id id, object[] parameters);

        internal abstract DataTable LoadUnsavedMailMergeData(UserMailMerge mailMerge, SearchCriteria searchCriteria);

        internal abstract Task<DataTable> LoadUnsavedMailMergeDataAsync(UserMailMerge mailMerge,
            SearchCriteria searchCriteria);

        // Data for data sections:
        internal abstract DataSet NewData(DataTemplate template, ParameterList parameters, bool direct);
        internal abstract Task<DataSet> NewDataAsync(DataTemplate template, ParameterList parameters, bool direct);
        
        internal abstract Id AddData(DataTemplate template, DataSet data, ParameterList parameters, bool direct);
        internal abstract Task<Id> AddDataAsync(DataTemplate template, DataSet data, ParameterList parameters, bool direct);
        
        internal abstract void NewSecondaryData(DataTemplate template, string secondaryName, DataTable table, 
             ParameterList parameters, bool direct);
        internal abstract Task NewSecondaryDataAsync(DataTemplate template, string secondaryName, DataTable table,
            ParameterList parameters, bool direct);

        internal abstract DataSet LoadData(DataTemplate template, Id rowId, ParameterList parameters, bool direct);
        internal abstract Task<DataSet> LoadDataAsync(DataTemplate template, Id rowId, ParameterList parameters, bool direct);

        internal abstract void SaveData(DataTemplate template, DataSet data, ParameterList parameters, bool direct);
        internal abstract Task SaveDataAsync(DataTemplate template, DataSet data, ParameterList parameters, bool direct);

        internal abstract void DeleteData(DataTemplate template, Id rowId, ParameterList parameters, bool direct);
        internal abstract Task DeleteDataAsync(DataTemplate template, Id rowId, ParameterList parameters, bool direct);
        
        // Creates an instance of the DataService
        internal DataService()
        {
            // Create a new instance of the profiler service.
            m_profilerService = ProfilerService.Create();
        }

        // Creates an instance of the DataService
        internal DataService(ProfilerService profilerService)
        {
            // A null profiler falls back to a new one, so ProfilerService is never null after
            // construction.
            m_profilerService = (profilerService != null) ? profilerService : 
                ProfilerService.Create();
        }

        public DataSet NewData(DataTemplate template, ParameterList parameters)
        {
            // The public overloads without "Direct" always pass direct = false. The Direct
            // wrappers below pass true.
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return NewData(template, parameters, false);
        }

        public async Task<DataSet> NewDataAsync(DataTemplate template, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return await NewDataAsync(template, parameters, false).ConfigureAwait(false);
        }

        public Id AddData(DataTemplate template, DataSet data, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return AddData(template, data, parameters, false);
        }

        public async Task<Id> AddDataAsync(DataTemplate template, DataSet data, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return await AddDataAsync(template, data, parameters, false).ConfigureAwait(false);
        }

        public void NewSecondaryData(DataTemplate template, string secondaryName, DataTable table,
             ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                NewSecondaryData(template, secondaryName, table, parameters, false);
        }

        public async Task NewSecondaryDataAsync(DataTemplate template, string secondaryName, DataTable table,
            ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                await NewSecondaryDataAsync(template, secondaryName, table, parameters, false).ConfigureAwait(false);
        }

        public void LoadAttachment(DataTemplate template, DataSectionColumn column, DataRow row)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                LoadAttachmentHelper(template, column, row);
        }

        public async Task LoadAttachmentAsync(DataTemplate template, DataSectionColumn column, DataRow row)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                await LoadAttachmentHelperAsync(template, column, row).ConfigureAwait(false);
        }

        internal virtual void LoadAttachmentHelper(DataTemplate template, DataSectionColumn column, DataRow row)
        {
            // Validate parameters
            if (template == null)
                throw (new ArgumentNullException("template"));
            if (column == null)
                throw (new ArgumentNullException("column"));
            if (row == null)
                throw (new ArgumentNullException("row"));

            CoreDataTable coreDataTable = null;
            try
            {
                // The row must belong to a CoreDataTable inside a CoreDataSet. If it does not, the
                // casts throw InvalidCastException, which the catch below does not handle.
                coreDataTable = (CoreDataTable)row.Table;
                CoreDataSet coreDataSet = (CoreDataSet)coreDataTable.DataSet;

                // find out which data section this data table that the row belongs to:
                string tableName = coreDataTable.TableName;

                // gotta find the right filtering info for the alias column request:
                object filterColumnValue = null;
                // The attachment column is identified to the form engine by its Id bytes, not by
                // its name.
                object columnId = column.Column.Id.ToByteArray();

                // if this table is the primary data section table:
                if (template.PrimaryDataSection.Name.Equals(tableName))
                {
                    // then we will filter by the primary column value:
                    string primaryKeyColumnName = template.PrimaryDataSection.Table.PrimaryKeyColumn.Name;

                    // technically PK will never be null in a row, but check anyway
                    // the id check for temp also checks for null/DBNull so don't do both
                    if (row.IsNull(primaryKeyColumnName) || Id.IsIdTemporary(row[primaryKeyColumnName])) 
                        throw (new ArgumentException(
                            CoreResource.InvalidAttachmentPrimaryKey, 
                            "row"));

                    // Passing a NULL for this parameter, tells LME to filter on the primary data section's PK
                    filterColumnValue = null;
                }
                else // primary table has no attachment columns, so this section must be a secondary data section
                {
                    // then we will filter by the secondary column value:
                    string foreignKeyColumnName = column.Column.Table.PrimaryKeyColumn.Name;

                    // technically PK will never be null in a row, but check anyway
                    // the id check for temp also checks for null/DBNull so don't do both
                    if (row.IsNull(foreignKeyColumnName) || Id.IsIdTemporary(row[foreignKeyColumnName])) 
                        throw (new ArgumentException(
                            CoreResource.InvalidAttachmentPrimaryKey, 
                            "row"));

                    // The secondary key is passed as a byte array, so the column must hold byte[].
                    // Any other type throws InvalidCastException here.
                    filterColumnValue = (byte[])row[foreignKeyColumnName];
                }

                // load the attachment:
                ((IPrivate_Form)template.IRForm).LoadFormAttachment(
                    coreDataSet.ToRecordsets(), 
                    columnId, 
                    filterColumnValue);

                // Resync tells the data adapter that there could be new rows, if the attachment
                // is retrieving a row that we did not have before. Merely loading the attachment
                // should not be seen as a change, so if the dataset had no changes before the
                // resync, the changes caused by the resync are accepted.
                coreDataTable.SuppressEvents = true;
                // Take this snapshot before Resync. Otherwise rows added by Resync would look like
                // changes the user had already made, and they would never be accepted. If the user
                // already had changes, nothing is accepted, so those edits are kept.
                bool hadChanges = coreDataSet.HasChanges();
                // Events are suppressed so that bound listeners do not react to rows that only
                // appear because the attachment was loaded. The finally block turns events back on
                // even when a conversion error is thrown.
                coreDataTable.Resync();
                if (!hadChanges && coreDataSet.HasChanges())
                    coreDataSet.AcceptChanges();
            }
            catch (COMException comException)
            {
                throw (comException.Convert());
            }
            finally
            {
                // This is null only if the cast of row.Table failed before the assignment. In that
                // case there is nothing to restore.
                if (coreDataTable != null)
                    coreDataTable.SuppressEvents = false;
            }
        }

        internal virtual async Task LoadAttachmentHelperAsync(DataTemplate template, DataSectionColumn column, DataRow row)
        {
            // This runs the synchronous helper on a thread-pool task, so the COM work happens off
            // the caller's context. Exceptions surface when the task is awaited.
            await Task.Factory.StartNew(() => 
                LoadAttachmentHelper(template, column, row))
                .ConfigureAwait(false);
        }

        public void LoadAttachment(SearchResultsList searchResultsList, SearchColumn column, DataRow row)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                // validate parameters
                if (searchResultsList == null)
                {
                    throw (new ArgumentNullException("searchResultsList"));
                }

                if (column == null)
                {
                    throw (new ArgumentNullException("column"));
                }

                if (row == null)
                {
                    throw (new ArgumentNullException("row"));
                }

                try
                {
                    // Create a holder for attachment list information
                    AttachmentInformation attachInfo =
                        new AttachmentInformation(column, row);

                    // Call private helper function to load the attachment
                    byte[] attachment = LoadAttachmentHelper(searchResultsList, column, attachInfo.RowId);

                    // if no errors, attachment is in server as blob, put it into the row
                    if ((attachment != null) && (attachment.Length > 0))
                    {
                        // The attachment is written into the alias column, not the source field.
                        // Both null and a zero-length result become DBNull, so an empty blob
                        // cannot be told apart from no attachment.
                        row[column.AliasColumn.Name] = attachment;
                    }
                    else
                    {
                        row[column.AliasColumn.Name] = DBNull.Value;
                    }
                }
                catch (COMException comException)
                {
                    throw (comException.Convert());
                }
            }
        }

        public async Task LoadAttachmentAsync(SearchResultsList searchResultsList, SearchColumn column,
            DataRow row)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                // validate parameters
                if (searchResultsList == null)
                {
                    throw (new ArgumentNullException("searchResultsList"));
                }

                if (column == null)
                {
                    throw (new ArgumentNullException("column"));
                }

                if (row == null)
                {
                    throw (new ArgumentNullException("row"));
                }

                try
                {
                    // Create a holder for attachment list information
                    AttachmentInformation attachInfo =
                        new AttachmentInformation(column, row);

                    // Call private helper function to load the attachment
                    byte[] attachment = await Task.Factory.StartNew(() =>
                        LoadAttachmentHelper(searchResultsList, column, attachInfo.RowId))
                        .ConfigureAwait(false);

                    // if no errors, attachment is in server as blob, put it into the row
                    if ((attachment != null) && (attachment.Length > 0))
                    {
                        // This runs after the await, on a pool thread because of
                        // ConfigureAwait(false). The row is therefore written off the caller's
                        // context.
                        row[column.AliasColumn.Name] = attachment;
                    }
                    else
                    {
                        row[column.AliasColumn.Name] = DBNull.Value;
                    }
                }
                catch (COMException comException)
                {
                    throw (comException.Convert());
                }
            }
        }

        public byte[] LoadAttachment(SearchResultsList searchResultsList, SearchColumn column, Id rowId)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return LoadAttachmentHelper(searchResultsList, column, rowId);
        }

        public async Task<byte[]> LoadAttachmentAsync(SearchResultsList searchResultsList, SearchColumn column,
            Id rowId)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return await LoadAttachmentHelperAsync(searchResultsList, column, rowId).ConfigureAwait(false);
        }

        internal virtual byte[] LoadAttachmentHelper(SearchResultsList searchResultsList, SearchColumn column,
            Id rowId)
        {
            // Validate parameters
            if (searchResultsList == null)
            {
                throw new ArgumentNullException("searchResultsList");
            }

            if (column == null)
            {
                throw new ArgumentNullException("column");
            }

            // rowId is checked here because ToByteArray below is called on it.
            if (rowId == null)
            {
                throw new ArgumentNullException("rowId");
            }

            byte[] attachment = null;

            try
            {
                // The SRL column passed in is the actual attachment field 
                attachment = (byte[])((IPrivate_SearchResultsList)searchResultsList.IRSearchResultsList).
                    private_LoadSearchAttachmentForField(column.IRResultsListField, rowId.ToByteArray());
            }
            catch (COMException comException)
            {
                throw (comException.Convert());
            }

            return attachment;
        }

        internal virtual async Task<byte[]> LoadAttachmentHelperAsync(SearchResultsList searchResultsList,
            SearchColumn column, Id rowId)
        {
            return await Task.Factory.StartNew(() =>
                LoadAttachmentHelper(searchResultsList, column, rowId))
                .ConfigureAwait(false);
        }

        public DataSet LoadData(DataTemplate template, Id rowId, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return LoadData(template, rowId, parameters, false);
        }

        public async Task<DataSet> LoadDataAsync(DataTemplate template, Id rowId, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return await LoadDataAsync(template, rowId, parameters, false).ConfigureAwait(false);
        }

        public void SaveData(DataTemplate template, DataSet data, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                SaveData(template, data, parameters, false);
        }

        public async Task SaveDataAsync(DataTemplate template, DataSet data, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                await SaveDataAsync(template, data, parameters, false).ConfigureAwait(false);
        }

        public void DeleteData(DataTemplate template, Id rowId, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                DeleteData(template, rowId, parameters, false);
        }

        public async Task DeleteDataAsync(DataTemplate template, Id rowId, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                await DeleteDataAsync(template, rowId, parameters, false).ConfigureAwait(false);
        }

        // Wrappers that set the direct mode flag to true:
        public DataSet NewDataDirect(DataTemplate template, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return NewData(template, parameters, true);
        }

        public async Task<DataSet> NewDataDirectAsync(DataTemplate template, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return await NewDataAsync(template, parameters, true).ConfigureAwait(false);
        }

        public Id AddDataDirect(DataTemplate template, DataSet data, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return AddData(template, data, parameters, true);
        }

        public async Task<Id> AddDataDirectAsync(DataTemplate template, DataSet data, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return await AddDataAsync(template, data, parameters, true).ConfigureAwait(false);
        }

        public void NewSecondaryDataDirect(DataTemplate template, string secondaryName, DataTable table,
             ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                NewSecondaryData(template, secondaryName, table, parameters, true);
        }

        public async Task NewSecondaryDataDirectAsync(DataTemplate template, string secondaryName, DataTable table,
            ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                await NewSecondaryDataAsync(template, secondaryName, table, parameters, true).ConfigureAwait(false);
        }

        public DataSet LoadDataDirect(DataTemplate template, Id rowId, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return LoadData(template, rowId, parameters, true);
        }

        public async Task<DataSet> LoadDataDirectAsync(DataTemplate template, Id rowId, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return await LoadDataAsync(template, rowId, parameters, true).ConfigureAwait(false);
        }

        public void SaveDataDirect(DataTemplate template, DataSet data, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                SaveData(template, data, parameters, true);
        }

        public async Task SaveDataDirectAsync(DataTemplate template, DataSet data, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                await SaveDataAsync(template, data, parameters, true).ConfigureAwait(false);
        }

        public void DeleteDataDirect(DataTemplate template, Id rowId, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                DeleteData(template, rowId, parameters, true);
        }

        public async Task DeleteDataDirectAsync(DataTemplate template, Id rowId, ParameterList parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                await DeleteDataAsync(template, rowId, parameters, true).ConfigureAwait(false);
        }
                
        
        /// <summary>
        /// The lock hint is left enabled here. Subclasses can call LoadDataHelper with true to
        /// disable it.
        /// </summary>
        public virtual DataTable LoadData(SearchCriteria searchCriteria)
        {
            // validate parameters done by the helper:
            return LoadDataHelper(searchCriteria, false);
        }

        /// <summary>
        /// lockHintCheck optional param for lockless/nolock select hint in all queries
        /// </summary>        
        /// <param name="disableLockHintReadCommittedLock">optional</param>
        protected DataTable LoadDataHelper(SearchCriteria searchCriteria, bool disableLockHintReadCommittedLock)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                int? matchingRows = null;
                // Passing null means no match count is requested. The count is only computed when
                // it is asked for, so leaving it null saves that work.
                return disableLockHintReadCommittedLock ? LoadDataRequestHelper(searchCriteria, ref matchingRows, disableLockHintReadCommittedLock) : LoadDataRequest(searchCriteria, ref matchingRows);
            }
        }

        public async Task<DataTable> LoadDataAsync(SearchCriteria searchCriteria)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {                
                var (dataTable, _) = await LoadDataRequestAsync(
                    searchCriteria, 
                    false).ConfigureAwait(false);
                return dataTable;
            }
        }

        public virtual DataTable LoadData(SearchCriteria searchCriteria, out int matchingRows)
        {
            // validate parameters done by the helper:
            return LoadDataHelper(searchCriteria, out matchingRows, false);
        }

        protected DataTable LoadDataHelper(SearchCriteria searchCriteria, out int matchingRows, bool disableLockHintReadCommittedLock)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                // LmeDotNet delays all processing (including all of the count) until before the first row's data is retrieved.
                // thus, we do not want to have matching rows count if we were not requested to give it.
                int? matchingRowsNullable = 0;

                // The nullable starts at 0 and not null, so HasValue is true and the helper always
                // asks for the match count. The cast below depends on this. If it started at null,
                // the cast would throw InvalidOperationException.
                DataTable result = disableLockHintReadCommittedLock ? LoadDataRequestHelper(searchCriteria, ref matchingRowsNullable, disableLockHintReadCommittedLock) : LoadDataRequest(searchCriteria, ref matchingRowsNullable);

                // set the desired out parameter from the nullable that was set.
                matchingRows = (int)matchingRowsNullable;
                return result;
            }
        }

        /// <summary>
        /// When includeMatchingRowsCount is false, matchingRows comes back null.
        /// </summary>
        public async Task<(DataTable dataTable, int? matchingRows)> LoadDataAsync(SearchCriteria searchCriteria,
            bool includeMatchingRowsCount)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
                return await LoadDataRequestAsync(searchCriteria, includeMatchingRowsCount).ConfigureAwait(false);
        }

        internal virtual DataTable LoadDataRequest(SearchCriteria searchCriteria, ref int? matchingRows)
        {
            return LoadDataRequestHelper(searchCriteria, ref matchingRows, false);
        }

        internal virtual DataTable LoadDataRequestHelper(SearchCriteria searchCriteria, ref int? matchingRows, bool disableLockHintReadCommittedLock)
        {
            // validate parameters 
            if (searchCriteria == null)
                throw (new ArgumentNullException("searchCriteria"));

            try
            {
                // The managed criteria are pushed to the unmanaged object first. The request flag
                // and the search below act on the unmanaged state.
                searchCriteria.DumpToUnmanaged();

                // request or not, based upon the value of nullable "matchingRows":
                searchCriteria.CountOfMatchingRecordsRequestFlag = matchingRows.HasValue;

                // The private call is only made when the lock hint is disabled. Otherwise the
                // public LoadSearchResults is used, which is the same call LoadDataRequest makes.
                Recordset recordset = (disableLockHintReadCommittedLock) ? ((IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria).private_LoadSearchResults(disableLockHintReadCommittedLock) : searchCriteria.IRSearchCriteria.LoadSearchResults();

                // Somehow the Search Results List does not have the correct Table attached to it
                // just before we process the recordset (database is returning the data correctly)
                // so, we carry over the table definition from its master search criteria.
                global::Pivotal.Interop.Com.IRTable irTable = ((IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria).ListView.BaseSRL.Table;

                // request or not, based upon the value of nullable "matchingRows":
                // we have this inside the try or on success of the three lines above:
                if (matchingRows.HasValue)
                    matchingRows = ((IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria).CountOfMatchingRecords;
                // The table name and primary key are taken from the criteria's list view base
                // table, not from the recordset. The existing comment above explains why.
                return new CoreDataTable(recordset, irTable.TableName, irTable.PrimaryKeyField.FieldName);
            }
            catch (COMException comException)
            {
                throw (comException.Convert());
            }
        }

        /// <summary>
        /// Despite its name, this method does all the COM work synchronously and then returns a
        /// finished task. A null argument or a COM error is thrown to the caller directly, not
        /// stored in the task.
        /// </summary>
        internal virtual Task<(DataTable dataTable, int? matchingRows)> LoadDataRequestAsync(
            SearchCriteria searchCriteria,
            bool includeMatchingRowsCount)
        {
            // validate parameters 
            if (searchCriteria == null)
                throw (new ArgumentNullException("searchCriteria"));

            try
            {
                // Same order as in the synchronous path: dump first, then set the flag, then
                // search.
                searchCriteria.DumpToUnmanaged();

                // Request or not, based upon the value of flag "includeMatchingRowsCount":
                searchCriteria.CountOfMatchingRecordsRequestFlag = includeMatchingRowsCount;

                Recordset recordset = searchCriteria.IRSearchCriteria.LoadSearchResults();

                // Somehow the Search Results List does not have the correct Table attached to it
                // just before we process the recordset (database is returning the data correctly)
                // so, we carry over the table definition from its master search criteria.
                IRTable irTable = ((IPrivate_SearchCriteria)
                    searchCriteria.IRSearchCriteria).ListView.BaseSRL.Table;

                (DataTable dataTable, int? matchingRows) loadResult = (null, null);
                // request or not, based upon the value of flag "includeMatchingRowsCount":
                // we have this inside the try or on success of the three lines above:
                if (includeMatchingRowsCount)
                {
                    // The count is read only after LoadSearchResults has succeeded. When no count
                    // is requested it stays null and is not 0.
                    loadResult.matchingRows = ((IPrivate_SearchCriteria)
                        searchCriteria.IRSearchCriteria).CountOfMatchingRecords;
                }

                loadResult.dataTable = new CoreDataTable(recordset, irTable.TableName,
                    irTable.PrimaryKeyField.FieldName);
                return Task.FromResult(loadResult);
            }
            catch (COMException comException)
            {
                throw (comException.Convert());
            }
        }

        public bool VerifyData(Table table, DataTable data)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                if (table == null)
                    throw(new ArgumentNullException("table"));

                if (data == null)
                    throw(new ArgumentNullException("data"));

                // Store DataTable verification column with its matching table column name
                Dictionary<DataColumn, string> rowErrorColumnPairCollection = new Dictionary<DataColumn, string>();

                // Collect the verification result columns that were loaded into our DataTable object
                // for every table column that has a verification formula.
                foreach (Column column in table.Columns)
                {
                    // Only columns that have a verification formula can have a result column.
                    // Columns whose "@V" column was not loaded are quietly left out of the check.
                    if (column.VerificationFormula != null)
                    {
                        // The verification result column is named after the column's short name with an "@V" suffix.
                        DataColumn dataColumn = data.Columns[column.ShortName + "@V"];
                        if (dataColumn != null)
                        {
                            // add new row error/DataTable column pair
                            rowErrorColumnPairCollection.Add(dataColumn, column.Name);                            
                        }
                    }
                }

                // Check the verification results of every row individually.
                foreach (DataRow row in data.Rows)
                {
                    // skip over rows that are about to be deleted (e.g, a new child was unwanted)
                    if (row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached)
                        continue;

                    // clear all errors
                    row.ClearErrors();
                    foreach (KeyValuePair<DataColumn, string> keyValuePair in rowErrorColumnPairCollection)
                    {
                        DataColumn dataColumn = keyValuePair.Key;
                        string columnName = keyValuePair.Value;

                        // If the verification value is false, add an error to the DataRow for the column;
                        // a non-boolean string is used as the error text.
                        object value = row[dataColumn];
                        // A DBNull value, or any value that is neither bool nor string, counts as
                        // failed. GetType() here would throw NullReferenceException only if the
                        // value were a CLR null, which DataRow does not return.
                        if (value.GetType() == typeof(bool))
                        {
                            if (value.Equals(false)) 
                                row.SetColumnError(columnName, bool.FalseString);
                        }
                        else if (value.GetType() == typeof(string))
                        {
                            bool valueAsBool;
                            string valueAsString = value as string;

                            // Example: "false" gives the error "False", "true" gives no error, and
                            // "Amount too high" becomes the error text itself.
                            if (bool.TryParse(valueAsString, out valueAsBool))
                            {
                                if (!valueAsBool)
                                    row.SetColumnError(columnName, bool.FalseString);
                            }
                            else
                                row.SetColumnError(columnName, valueAsString);
                        }
                        else
                        {
                            row.SetColumnError(columnName, bool.FalseString);
                        }
                    }
                }

                // return whether the table is free of errors.
                return !data.HasErrors;
            }
        }

        public DataTable LoadData(MailMerge mailMerge, MailMergeFilterType filterType, Id id, object[] parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                // validate parameters (mailMerge is required, all others are optional)
                if (mailMerge == null)
                    throw (new ArgumentNullException("mailMerge"));

                // An id is required whenever a filter is used. With MailMergeFilterType.None the
                // id may be null.
                if (filterType != MailMergeFilterType.None && id == null)
                    throw (new ArgumentNullException("id"));

                UserMailMerge userMailMerge = mailMerge as UserMailMerge;

                // This is done before choosing a path, so both the unsaved and the saved loaders
                // receive the converted parameters.
                Id.ConvertIdsToByteArrays(ref parameters, true);

                // A dirty UserMailMerge is built from the caller's in-memory copy, because its
                // stored definition does not match yet.
                if (userMailMerge != null && userMailMerge.IsDirty)
                {
                    return LoadUnsavedMailMergeData(
                        userMailMerge,
                        filterType,
                        id,
                        parameters);
                }

                return LoadMailMergeData(
                    mailMerge,
                    filterType,
                    id,
                    parameters);
            }
        }

        public async Task<DataTable> LoadDataAsync(MailMerge mailMerge, MailMergeFilterType filterType, Id id,
            object[] parameters)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                // validate parameters (mailMerge is required, all others are optional)
                if (mailMerge == null)
                    throw (new ArgumentNullException("mailMerge"));

                if (filterType != MailMergeFilterType.None && id == null)
                    throw (new ArgumentNullException("id"));

                UserMailMerge userMailMerge = mailMerge as UserMailMerge;

                Id.ConvertIdsToByteArrays(ref parameters, true);

                if (userMailMerge != null && userMailMerge.IsDirty)
                {
                    return await LoadUnsavedMailMergeDataAsync(
                        userMailMerge,
                        filterType,
                        id,
                        parameters).ConfigureAwait(false);
                }

                return await LoadMailMergeDataAsync(
                    mailMerge,
                    filterType,
                    id,
                    parameters).ConfigureAwait(false);
            }
        }

        internal virtual DataTable LoadMailMergeData(MailMerge mailMerge, MailMergeFilterType filterType, Id id, 
             object[] parameters)
        {
            DataTable result = null;
            try
            {
                // Call mail merge's LetterExpress object to build recordset:
                IRLetterExpress letterExpress = mailMerge.IRLetterExpress;

                Table table = mailMerge.Table;
                // A null parameter array becomes Type.Missing, so the COM call sees an omitted
                // optional argument rather than a null.
                object parms = (parameters != null) ? parameters : Type.Missing;

                // convert DataSet to DataTable before returning it to the client:
                result = new CoreDataTable(letterExpress.BuildRecordset(filterType,
                                                                      ((id != null) ? id.ToByteArray() : null),
                                                                      parms),
                                                   table.Name,
                                                   // null primary column: it is the output of a SP in a mail merge predecessor
                                                   null);
            }
            catch (COMException comException)
            {
                throw (comException.Convert());
            }

            return result;
        }

        internal virtual async Task<DataTable> LoadMailMergeDataAsync(MailMerge mailMerge,
            MailMergeFilterType filterType, Id id,
             object[] parameters)
        {
            return await Task.Factory.StartNew(() => 
                LoadMailMergeData(mailMerge, filterType, id, parameters))
                .ConfigureAwait(false);
        }

        public DataTable LoadData(MailMerge mailMerge, SearchCriteria searchCriteria)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                // validate parameters
                if (mailMerge == null)
                    throw (new ArgumentNullException("mailMerge"));

                if (searchCriteria == null)
                    throw (new ArgumentNullException("searchCriteria"));

                UserMailMerge userMailMerge = mailMerge as UserMailMerge;
                if (userMailMerge != null && userMailMerge.IsDirty)
                {
                    return LoadUnsavedMailMergeData(
                        userMailMerge,
                        searchCriteria);
                }

                return LoadMailMergeData(
                    mailMerge,
                    searchCriteria);
            }
        }

        public async Task<DataTable> LoadDataAsync(MailMerge mailMerge, SearchCriteria searchCriteria)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                // validate parameters
                if (mailMerge == null)
                    throw (new ArgumentNullException("mailMerge"));

                if (searchCriteria == null)
                    throw (new ArgumentNullException("searchCriteria"));

                UserMailMerge userMailMerge = mailMerge as UserMailMerge;
                if (userMailMerge != null && userMailMerge.IsDirty)
                {
                    return await LoadUnsavedMailMergeDataAsync(
                        userMailMerge,
                        searchCriteria).ConfigureAwait(false);
                }

                return await LoadMailMergeDataAsync(
                    mailMerge,
                    searchCriteria).ConfigureAwait(false);
            }
        }

        internal virtual DataTable LoadMailMergeData(MailMerge mailMerge, SearchCriteria searchCriteria)
        {
            try
            {
                // Call mail merge's LetterExpress object to build recordset:
                searchCriteria.DumpToUnmanaged();

                IRLetterExpress letterExpress = mailMerge.IRLetterExpress;
                Table table = mailMerge.Table;

                return new CoreDataTable(((IPrivate_LetterExpress)letterExpress).
                    BuildRecordset2((IRSearchCriteria4)searchCriteria.IRSearchCriteria),
                                  table.Name,
                                  // null primary column: it is the output of a SP in a mail merge predecessor
                                  null);
            }
            catch (COMException comException)
            {
                throw (comException.Convert());
            }
        }

        internal virtual async Task<DataTable> LoadMailMergeDataAsync(MailMerge mailMerge, SearchCriteria searchCriteria)
        {
            return await Task.Factory.StartNew(() =>
                LoadMailMergeData(mailMerge, searchCriteria))
                .ConfigureAwait(false);
        }

        // Converts a Form Recordset collection (which is an ADO recordset of ADO recordsets) to a DataSet
        // used in data binding and serialization to return the data to the client
        internal static DataSet FormRecordsetsToDataSet(DataTemplate dataTemplate, object recordsets)
        {
            // Validate Parameters
            if (dataTemplate == null)
            {
                throw (new ArgumentNullException("dataTemplate"));
            }
           
            if (recordsets == null)
            {
                throw (new ArgumentNullException("recordsets"));
            }

            try
            {
                // construct a list of table/primary key column name pairs used to set up the "parent/child data relations":
                List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>(1 + dataTemplate.SecondaryDataSections.Count);

                // the first one is always the primary data section/table and its pk:
                pairs.Add(new KeyValuePair<string, string>(dataTemplate.PrimaryDataSection.Name,
                                                          dataTemplate.PrimaryDataSection.Table.PrimaryKeyColumn.Name));

                // subsequent pairs are the rest of the data sections and their PKs (their fks should match PK):
                foreach (SecondaryDataSection secondaryDataSection in 
                         dataTemplate.SecondaryDataSections)
                {
                    pairs.Add(new KeyValuePair<string, string>(secondaryDataSection.Name,
                                                             secondaryDataSection.Table.PrimaryKeyColumn.Name));
                }

                // given the table names and their primary key column names, we can load the dataset from the record sets,
                // given that the data template allows us to recreate the table to column name/column data type mappings:
                /* It would not work if we decided that maybe not all of the template's data was required, e.g.,
                 * if we need to make a dataset out of "the ith secondary data section's" worth of the record sets
                 * filled by the form engine. So, preconditions: all of the records sets must be present, and they 
                 * must be in the order (primary, secondary1,...secondaryn).
                 */
                return new CoreDataSet(recordsets, pairs);
            }
            catch (COMException comException)
            {
                throw (comException.Convert());
            }
        } // end method FormRecordsetsToDataSet

        /// <summary>
        /// This is set only in the constructors, so all timing in this instance goes to one
        /// profiler.
        /// </summary>
        internal ProfilerService ProfilerService
        {
            get
            {
                return m_profilerService;
            }
        }

        // The initialized profiler service to track middle tier dataservice time.
        private ProfilerService m_profilerService;
    } // end class DataService
} // end namespace
