using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using DordeLix.Pivotal.Engine.Server;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using DordeLix.Pivotal.Engine.Types.Searches;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using Pivotal.Core;
using Pivotal.Interop.ADODBLib;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using ConditionOperator = DordeLix.Pivotal.Engine.Types.Searches.ConditionOperator;

namespace DordeLix.Pivotal.Engine.DataServices.Server
{
    /// <summary>
    /// Implements IDataService to perform all data and metadata services.
    /// </summary>
    public class ServerDataService : DataService
    {
        #region Private Fields

        /// <summary>
        /// The system.
        /// </summary>
        private IPrivate_System m_system;

        #endregion

        #region Constructors

        /// <summary>
        /// Construct a data server.
        /// </summary>
        private ServerDataService()
        {
        }

        /// <summary>
        /// Construct a data server with a given system.
        /// </summary>
        /// <param name="system">The system on which to operate.</param>
        private ServerDataService(IRSystem system)
        {
            // Every call below goes through IPrivate_System, so a system that does not implement
            // it fails here with InvalidCastException rather than later.
            m_system = (IPrivate_System)system;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Creates a system services object encapsulating a Pivotal engine.
        /// </summary>
        /// <param name="system">The system to wrap.</param>
        /// <returns>An ISystemServices object encapsulating the system.</returns>
        /// <remarks>
        /// This method is needed to avoid exposing a public constructor for UISystemServices that
        /// takes an IRSystem, since IRSystem inherits IRSystem2 and could create COM security
        /// issues.
        /// </remarks>
        internal static ServerDataService Create(IRSystem system)
        {
            // A null system yields a null service instead of an exception, so callers must check
            // the result.
            return system == null ? null : new ServerDataService(system);
        }

        #endregion

        #region IDataService Member Functions

        /// <summary>
        /// Delivers a new DataTable instance filled with data and schema specified by the given request.
        /// </summary>
        /// <param name="request">Encapsulates the criteria for incorporfating data into the new table.</param>
        /// <returns>A DataTable that contains data and schema as requested.</returns>
        /// <exception cref="ArgumentNullException">request is a null reference.</exception>
        public DataTable NewData(TableDataRequest request)
        {
            return NewData(request, true);
        }

        /// <summary>
        /// Delivers a new DataTable instance filled with data and schema specified by the given request.
        /// </summary>
        /// <param name="request">Encapsulates the criteria for incorporfating data into the new table.</param>
        /// <param name="includeFloatEditDate">True to include the "float_edit_date" field.</param>
        /// <returns>A DataTable that contains data and schema as requested.</returns>
        /// <exception cref="ArgumentNullException">request is a null reference.</exception>
        private DataTable NewData(TableDataRequest request, bool includeFloatEditDate)
        {
            // Validate the request.
            TableDataRequest.Validate(request);

            // Ownership pattern: dataTable stays non-null only while this method owns it, so the
            // finally block disposes it if anything throws before the return.
            CoreDataTable dataTable = null;
            try
            {
                IPrivate_Dataset dataset = (IPrivate_Dataset)m_system.CreateDataset();
                try
                {
                    // Specify the table.
                    Table table = request.Table;
                    // The dataset needs the table before fields are appended, because field IDs
                    // are resolved against it.
                    dataset.TableId = table.Id.ToByteArray();

                    // Build the fields.
                    foreach (Column column in request.ResultColumns)
                    {
                        dataset.Fields.Append(column.Id.ToByteArray());
                    }

                    // Indicate whether or not to include the float edit date.
                    dataset.private_IncludeFloatEditDate = includeFloatEditDate;

                    // Retrieve the empty recordset.
                    dataTable = new CoreDataTable(dataset.BuildNewRecordset(), table.Name, table.PrimaryKeyColumn.Name);
                }
                finally
                {
                    // Released in finally so the COM dataset is freed even when BuildNewRecordset
                    // throws; the recordset it produced lives on inside the CoreDataTable.
                    if (System.Runtime.InteropServices.Marshal.IsComObject(dataset)) System.Runtime.InteropServices.Marshal.ReleaseComObject(dataset);
                }

                // Return the data retrieved.
                var returnValue = dataTable;
                // Ownership passes to the caller; clearing the local stops the finally block from
                // disposing the table being returned.
                dataTable = null;
                return returnValue;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Only COM failures are converted; argument and cast errors pass through
                // unchanged.
                throw COMExceptionConverter.Convert(ex);
            }
            finally
            {
                dataTable?.Dispose();
            }
        }

        /// <summary>
        /// Delivers a DataTable instance filled with data and schema specified by the given request.
        /// </summary>
        /// <param name="request">Encapsulates the criteria for incorporfating data into the new table.</param>
        /// <returns>A DataTable that contains data and schema as requested.</returns>
        /// <exception cref="ArgumentNullException">request is a null reference.</exception>
        public DataTable LoadData(TableDataRequest request)
        {
            // We require the count field to be a reference variable, so we declare one,
            // but not initialize the Nullable to a value, ensuring that the value will be
            // ignored, and the Nullable variable will be left uninitialized.
            int? matchingRows;
            // A null Nullable tells LoadDataRequestHelper that no count is wanted, so the dataset
            // does not compute one.
            matchingRows = null;

            return this.LoadDataRequestHelper(request, ref matchingRows, OverrideContext.Current?.DisableLockHintReadCommittedLock ?? false);
        }

        /// <summary>
        /// Delivers a DataTable instance filled with data and schema specified by the given request,
        /// and reports the number of rows matched.
        /// </summary>
        /// <param name="request">Encapsulates the criteria for incorporfating data into the new table.</param>
        /// <param name="matchingRows">Reports the number of rows matched by the request.</param>
        /// <returns>A DataTable that contains data and schema as requested.</returns>
        /// <exception cref="ArgumentNullException">request is a null reference.</exception>
        public DataTable LoadData(TableDataRequest request, out int matchingRows)
        {
            // Starting at 0 rather than null is what asks the helper to count matching rows; the
            // helper then overwrites the value.
            int? count = 0;

            // Load the data.
            DataTable result = this.LoadDataRequestHelper(request, ref count, OverrideContext.Current?.DisableLockHintReadCommittedLock ?? false);

            // Return the number of rows matching the request. We cast explicitly because we're operating
            // on an int?, but we know that it can't be null. If it is, then this code should fail loudly,
            // since it indicates a deep bug.
            matchingRows = count.Value;
            // count.Value cannot throw here, because the helper only ever replaces a non-null
            // value with the dataset's count.
            return result;
        }

        /// <summary>
        /// Gets a dataset as defined by its template and executes its custom server task, if any.
        /// </summary>
        /// <param name="taskName">The ServerTask name of the overriden method.</param>
        /// <param name="methodName">The overriden method name.</param>
        /// <param name="calculationParameters">Parameters for the custom server task.</param>
        /// <param name="templateParameters">Parameters passed to the data template server task.</param>
        /// <param name="calculatedTemplate">[Out] A template updated with the result of any new request override.</param>
        /// <returns>The data in the form of recordsets encapsulated in a DataSet.</returns>
        /// <exception cref="ArgumentNullException">template is a null reference.</exception>
        public override DataSet RetrieveDataAndTemplate(string taskName, string methodName, ref object[] calculationParameters, ParameterList templateParameters, out DataTemplate calculatedTemplate)
        {
            // Validate the arguments.
            if (taskName == null)
            {
                throw new ArgumentNullException(nameof(taskName));
            }
            if (methodName == null)
            {
                throw new ArgumentNullException(nameof(methodName));
            }
            if (calculationParameters == null)
            {
                throw new ArgumentNullException(nameof(calculationParameters));
            }

            // Signature of the server task method: (ref object[], ParameterList, out DataSet). The
            // by-ref types must match the method for the lookup to find it.
            Type[] returnTypes = new Type[3] { typeof(object[]).MakeByRefType(), typeof(ParameterList), typeof(DataSet).MakeByRefType() };
            // Slot 0 carries calculationParameters in and out, slot 1 the template parameters, and
            // slot 2 starts null and receives the DataSet.
            object[] overloadedMethodParameters = new object[3] { calculationParameters, templateParameters, null };
            object templateUpdate;
            // Failures inside the server task come back as a returned exception rather than
            // thrown, so they are rethrown here.
            Exception serverTaskException = SystemServer.Create(m_system).ExecuteServerTask(taskName, methodName, returnTypes, overloadedMethodParameters, out templateUpdate);
            if (serverTaskException != null)
            {
                throw serverTaskException;
            }
            // The task's return value is the recalculated template. A value of another type throws
            // InvalidCastException.
            calculatedTemplate = (DataTemplate)templateUpdate;
            // Copy back the by-ref array, because the task may have replaced it.
            calculationParameters = (object[])overloadedMethodParameters[0];

            // Slot 2 holds the task's out DataSet and stays null if the task never set it.
            return (DataSet)overloadedMethodParameters[2];
        }

        // Runs on the calling thread, as do the other *Async members here: the server's transaction belongs to it.
        public override Task<(DataSet dataSet, object[] calculationParameters, DataTemplate calculatedTemplate)> RetrieveDataAndTemplateAsync(string taskName, string methodName, object[] calculationParameters, ParameterList templateParameters)
        {
            DataTemplate calculatedTemplate;
            DataSet dataSet = this.RetrieveDataAndTemplate(taskName, methodName, ref calculationParameters, templateParameters, out calculatedTemplate);
            return Task.FromResult((dataSet, calculationParameters, calculatedTemplate));
        }

        /// <summary>
        /// Delivers a DataTable instance filled with data and schema specified by the given request,
        /// providing the number of matching rows if desired.
        /// </summary>
        /// <param name="request">Encapsulates the criteria for incorporfating data into the new table.</param>
        /// <param name="matchingRows">Reports the number of rows matched by the request if non-null.</param>
        /// <returns>A DataTable that contains data and schema as requested.</returns>
        /// <exception cref="ArgumentNullException">request is a null reference.</exception>
        private DataTable LoadDataRequest(TableDataRequest request, ref int? matchingRows)
        {
            // Same as the public overload, but always builds the recordset with the lock hint
            // enabled.
            return this.LoadDataRequestHelper(request, ref matchingRows, false);
        }

        /// <summary>
        /// Delivers a DataTable instance filled with data and schema specified by the given request,
        /// providing the number of matching rows if desired.
        /// </summary>
        /// <param name="request">Encapsulates the criteria for incorporfating data into the new table.</param>
        /// <param name="matchingRows">Reports the number of rows matched by the request if non-null.</param>
        /// <param name="disableLockHintReadCommittedLock">Whether to disable lock hint read committed lock.</param>
        /// <returns>A DataTable that contains data and schema as requested.</returns>
        /// <exception cref="ArgumentNullException">request is a null reference.</exception>
        private DataTable LoadDataRequestHelper(TableDataRequest request, ref int? matchingRows, bool disableLockHintReadCommittedLock)
        {
            // Validate the request.
            TableDataRequest.Validate(request);

            // Same ownership pattern as NewData: dispose on failure, hand off on success.
            CoreDataTable dataTable = null;
            try
            {
                IPrivate_Dataset dataset = (IPrivate_Dataset)m_system.CreateDataset();
                // Assigned only inside the Condition branch. After the COM block it is recomputed
                // from the request, because the refinement step may have replaced it with a new
                // FilterCondition.
                FilterCondition fc;

                try
                {
                    // Indicate the table whose data is being requested.
                    dataset.TableId = request.Table.Id.ToByteArray();

                    // Specify whether permissions should be ignored.
                    dataset.IgnorePermissions = request.IgnorePermissions;

                    // Specify the start row if it is >= 1; the default is 1.
                    if (request.StartRow >= 1)
                    {
                        // Values below 1 leave the dataset default, so 0 or a negative StartRow
                        // means "from the first row".
                        dataset.StartRecord = request.StartRow;
                    }

                    // Specify the maximum number of rows to retrieve if it is less than int.Max;
                    // the default value is int.Max.
                    if (request.MaxRows < int.MaxValue)
                    {
                        // int.MaxValue means "no limit"; the property is left untouched in that
                        // case.
                        dataset.MaxRowCount = request.MaxRows;
                    }

                    // Specify whether the count of matching rows server be computed and returned.  We
                    // determine whether the count should be returned by checking whether the matchingRows
                    // reference variable has a value.
                    if (matchingRows != null)
                    {
                        // A non-null matchingRows is the only signal that a count is wanted. Both
                        // its null state and its value are read again after the recordset is
                        // built.
                        dataset.CountOfMatchingRecordsRequestFlag = true;
                    }

                    // Specify the fields to with to populate the recordset.
                    foreach (Column column in request.ResultColumns)
                    {
                        // Append order fixes the column order of the resulting recordset and
                        // DataTable.
                        dataset.Fields.Append(column.Id.ToByteArray());
                    }

                    // Specify the supplementary columns used for the descriptors.
                    if (request.SupplementaryResultColumns.Count > 0)
                    {
                        // Descriptor columns go over as an array of ID strings, not byte arrays,
                        // in request order.
                        int columnIndex = 0;
                        object[] columnList = new object[request.SupplementaryResultColumns.Count];
                        foreach (SupplementaryResultColumn column in request.SupplementaryResultColumns)
                        {
                            columnList[columnIndex] = column.BaseColumn.Id.ToString();
                            columnIndex++;
                        }
                        // Skipped entirely when the list is empty, so the dataset keeps its own
                        // default.
                        dataset.private_DescriptorColumns = columnList;
                    }

                    // Specify columns to use for sorting the rows in the result.
                    if (request.SortingColumns.Count > 0)
                    {
                        // Each sort entry is a two-element array {column ID string, direction as
                        // int}. Array order gives the sort priority: the first entry is the
                        // primary key of the sort.
                        int columnIndex = 0;
                        object[] columnList = new object[request.SortingColumns.Count];
                        foreach (SortingColumn column in request.SortingColumns)
                        {
                            // Build the pair for this column consisting of column ID and direction.
                            object[] columnPair = new object[2];
                            columnPair[0] = column.Column.Id.ToString();
                            columnPair[1] = (int)column.SortDirection;
                            columnList[columnIndex] = columnPair;
                            columnIndex++;
                        }
                        // Assigned only when at least one sort column exists.
                        dataset.private_SortColumns = columnList;
                    }

                    // Specify the row selection criteria.  We initialize the variable to null to
                    // indicate that when the dataset constructs a recordset, all rows are
                    // returned.
                    object parameter = null;

                    // With no condition, parameter stays null and the whole table, within
                    // permissions, start row and max rows, is returned.
                    if (request.Condition != null)
                    {
                        // A FilterCondition carries a search and its bind parameters. A
                        // ColumnCondition is handled in the else branch; any other condition type
                        // adds no filter.
                        fc = request.Condition as FilterCondition;
                        bool changed = false;
                        // Only full user searches get their refinements and simple conditions
                        // folded into the advanced query tree. Other searches go straight to the
                        // query assignment below.
                        if(fc != null)
                        {
                            // The UserSearch instance is changed in place, so the caller's search
                            // object keeps the added nodes after this call.
                            if (fc.Search is Engine.Types.Searches.UserSearch && fc.Search.SearchType == SearchType.Normal)
                            {
                                SystemServer systemServer = SystemServer.Create(m_system);
                                var refinementSearches = new List<Engine.Types.Searches.SystemSearch>();
                                refinementSearches.Clear();
                                // Refinement IDs that no longer resolve to a SystemSearch are
                                // skipped silently.
                                if (((Engine.Types.Searches.UserSearch)fc.Search).Refinements.Count > 0)
                                {
                                    foreach (var id in ((Engine.Types.Searches.UserSearch)fc.Search).Refinements)
                                    {
                                        var result = systemServer.GetMetaItem<Engine.Types.Searches.SystemSearch>(id);
                                        if (result != null)
                                        {
                                            refinementSearches.Add(result);
                                        }
                                    }
                                }
                                // Same object as fc.Search, kept typed so the loops below can use
                                // it.
                                var userSearch = (fc.Search) as Engine.Types.Searches.UserSearch;
                                // Each refinement's top-level child nodes are appended to the user
                                // search's tree, so they apply together with the user's own
                                // criteria.
                                foreach (Engine.Types.Searches.SystemSearch refinementSearch in refinementSearches)
                                {
                                    foreach (Engine.Types.Searches.QueryChildRNode childNode in refinementSearch.AdvancedDefinition.ChildNodes)
                                    {
                                        // The root node is created on first need and bound to the
                                        // search's table, so a search without an advanced
                                        // definition can still take nodes.
                                        if (userSearch.AdvancedDefinition == null)
                                        {
                                            Engine.Types.Searches.QueryRootRNode qRootRNode = new Engine.Types.Searches.QueryRootRNode();
                                            qRootRNode.Table = userSearch.Table;
                                            userSearch.AdvancedDefinition = qRootRNode;
                                        }
                                        userSearch.AdvancedDefinition.ChildNodes.Add(childNode);
                                    }
                                }
                                // Each simple condition becomes a child node of the advanced tree.
                                // changed is set for every condition, so any condition at all
                                // causes the FilterCondition to be rebuilt below.
                                foreach (SearchCondition cond in userSearch.Conditions)
                                {
                                    var condNode = new Engine.Types.Searches.ConditionChildRNode();
                                    condNode.Column = cond.Column;
                                    changed = true;
                                    // The root is created lazily here as well, before any branch
                                    // below adds its node to it.
                                    if (userSearch.AdvancedDefinition == null)
                                    {
                                        Engine.Types.Searches.QueryRootRNode qRootRNode = new Engine.Types.Searches.QueryRootRNode();
                                        qRootRNode.Table = userSearch.Table;
                                        userSearch.AdvancedDefinition = qRootRNode;
                                    }
                                    // Comparison operators become a fixed-parameter condition node
                                    // that holds cond.Value.
                                    switch (cond.Operator)
                                    {
                                        // None keeps the operation but sets no parameter type or
                                        // value.
                                        case ConditionOperator.None:
                                            condNode.Operation = Engine.Types.Searches.ConditionChildRNodeOperation.None;
                                            break;
                                        case ConditionOperator.Greater:
                                            condNode.Operation = Engine.Types.Searches.ConditionChildRNodeOperation.GreaterThan;
                                            condNode.ParameterType = Engine.Types.Searches.ConditionChildRNodeParameterType.Fixed;
                                            condNode.ParameterValue = cond.Value;
                                            break;
                                        case ConditionOperator.GreaterOrEqual:
                                            condNode.Operation = Engine.Types.Searches.ConditionChildRNodeOperation.GreaterThanOrEqual;
                                            condNode.ParameterType = Engine.Types.Searches.ConditionChildRNodeParameterType.Fixed;
                                            condNode.ParameterValue = cond.Value;
                                            break;
                                        case ConditionOperator.Less:
                                            condNode.Operation = Engine.Types.Searches.ConditionChildRNodeOperation.LessThan;
                                            condNode.ParameterType = Engine.Types.Searches.ConditionChildRNodeParameterType.Fixed;
                                            condNode.ParameterValue = cond.Value;
                                            break;
                                        case ConditionOperator.LessOrEqual:
                                            condNode.Operation = Engine.Types.Searches.ConditionChildRNodeOperation.LessThanOrEqual;
                                            condNode.ParameterType = Engine.Types.Searches.ConditionChildRNodeParameterType.Fixed;
                                            condNode.ParameterValue = cond.Value;
                                            break;
                                        case ConditionOperator.Equal:
                                            condNode.Operation = Engine.Types.Searches.ConditionChildRNodeOperation.Equal;
                                            condNode.ParameterType = Engine.Types.Searches.ConditionChildRNodeParameterType.Fixed;
                                            condNode.ParameterValue = cond.Value;
                                            break;
                                        case ConditionOperator.NotEqual:
                                            condNode.Operation = Engine.Types.Searches.ConditionChildRNodeOperation.NotEqual;
                                            condNode.ParameterType = Engine.Types.Searches.ConditionChildRNodeParameterType.Fixed;
                                            condNode.ParameterValue = cond.Value;
                                            break;
                                        case ConditionOperator.Contains:
                                            condNode.Operation = Engine.Types.Searches.ConditionChildRNodeOperation.Contains;
                                            condNode.ParameterType = Engine.Types.Searches.ConditionChildRNodeParameterType.Fixed;
                                            condNode.ParameterValue = cond.Value;
                                            break;
                                        case ConditionOperator.NotContains:
                                            condNode.Operation = Engine.Types.Searches.ConditionChildRNodeOperation.NotContains;
                                            condNode.ParameterType = Engine.Types.Searches.ConditionChildRNodeParameterType.Fixed;
                                            condNode.ParameterValue = cond.Value;
                                            break;
                                        case ConditionOperator.StartsWith:
                                            condNode.Operation = Engine.Types.Searches.ConditionChildRNodeOperation.BeginsWith;
                                            condNode.ParameterType = Engine.Types.Searches.ConditionChildRNodeParameterType.Fixed;
                                            condNode.ParameterValue = cond.Value;
                                            break;
                                        case ConditionOperator.NotStartsWith:
                                            condNode.Operation = Engine.Types.Searches.ConditionChildRNodeOperation.NotBeginsWith;
                                            condNode.ParameterType = Engine.Types.Searches.ConditionChildRNodeParameterType.Fixed;
                                            condNode.ParameterValue = cond.Value;
                                            break;
                                        // Empty, not-empty, defined and not-defined tests take no
                                        // value. They are added as function nodes joined with And,
                                        // and continue skips the condition node, so each condition
                                        // yields exactly one node.
                                        case ConditionOperator.IsEmpty:
                                            var emptyNode = new Engine.Types.Searches.FunctionChildRNode();
                                            emptyNode.Column = condNode.Column;
                                            emptyNode.Operation = Engine.Types.Searches.FunctionChildRNodeOperation.Empty;
                                            emptyNode.NodeType = Engine.Types.Searches.LogicalOperatorType.And;
                                            userSearch.AdvancedDefinition.ChildNodes.Add(emptyNode);
                                            continue;
                                        case ConditionOperator.IsNotEmpty:
                                            var notEmptyNode = new Engine.Types.Searches.FunctionChildRNode();
                                            notEmptyNode.Column = condNode.Column;
                                            notEmptyNode.Operation = Engine.Types.Searches.FunctionChildRNodeOperation.NotEmpty;
                                            notEmptyNode.NodeType = Engine.Types.Searches.LogicalOperatorType.And;
                                            userSearch.AdvancedDefinition.ChildNodes.Add(notEmptyNode);
                                            continue;
                                        case ConditionOperator.IsDefined:
                                            var definedNode = new Engine.Types.Searches.FunctionChildRNode();
                                            definedNode.Column = condNode.Column;
                                            definedNode.Operation = Engine.Types.Searches.FunctionChildRNodeOperation.Defined;
                                            definedNode.NodeType = Engine.Types.Searches.LogicalOperatorType.And;
                                            userSearch.AdvancedDefinition.ChildNodes.Add(definedNode);
                                            continue;
                                        case ConditionOperator.IsNotDefined:
                                            var notDefinedNode = new Engine.Types.Searches.FunctionChildRNode();
                                            notDefinedNode.Column = condNode.Column;
                                            notDefinedNode.Operation = Engine.Types.Searches.FunctionChildRNodeOperation.NotDefined;
                                            notDefinedNode.NodeType = Engine.Types.Searches.LogicalOperatorType.And;
                                            userSearch.AdvancedDefinition.ChildNodes.Add(notDefinedNode);
                                            continue;
                                    }
                                    userSearch.AdvancedDefinition.ChildNodes.Add(condNode);
                                }
                                if (changed)
                                {
                                    // The rebuilt FilterCondition wraps the changed search. Its
                                    // ParameterValues are the ones read by the bind loop below.
                                    fc = new FilterCondition((Search)userSearch);
                                }
                            }
                            // The query definition is taken from the search object. Advanced user
                            // searches additionally send their query tree as a binary blob.
                            dataset.Query = (IRQuery)fc.Search.IRQuery;
                            // The tree is serialized with CArchiveWriter into memory so the COM
                            // dataset receives the bytes in the layout it reads.
                            if (typeof(UserSearch).IsInstanceOfType(fc.Search) &&
                                fc.Search.InternalAdvancedDefinition != null)
                            {
                                using (MemoryStream ms = new MemoryStream())
                                {
                                    CArchiveWriter archiveWriter = new CArchiveWriter(ms);
                                    fc.Search.InternalAdvancedDefinition.Serialize(archiveWriter);
                                    // Insert serialized query tree into the BLOB field of the dataset
                                    dataset.private_QueryBlob = ms.ToArray();
                                }
                            }
                                // Deal with bind parameters of the SystemDefined Search
                            for (int i = 0; i < fc.ParameterValues.Count; i++)
                            {
                                // Bind parameters are 1-based on the dataset, so list index 0
                                // binds parameter 1.
                                object param = fc.ParameterValues[i];
                                // Id values are sent as byte arrays; everything else is passed as
                                // is.
                                Id idparam = param as Id;
                                if (idparam != null)
                                    param = idparam.ToByteArray();
                                dataset.SetParameter(i + 1, param);
                            }
                        }

                        else
                        {
            
                            // Convert the condition to a value compatible with ADO's UsePermissionsClause.
                            ColumnCondition cc = request.Condition as ColumnCondition;

                            // A ColumnCondition becomes the single BuildRecordset parameter. Only
                            // key columns are supported.
                            if (cc != null)
                            {
                                // Primary key: the row ID itself filters to that one record.
                                // cc.Value must be an Id, or the cast throws.
                                if (cc.Column.IsPrimaryKey)
                                {
                                    parameter = ((Id)cc.Value).ToByteArray();
                                }
                                else if (cc.Column.IsForeignKey)
                                {
                                    // Foreign key: LinkField names the key column and the
                                    // parameter is the parent ID, giving all rows linked to that
                                    // parent.
                                    dataset.LinkField = cc.Column.Id.ToByteArray();
                                    parameter = ((Id)cc.Value).ToByteArray();
                                }
                                else
                                {
                                    // Don't support the other types of column filtering yet.
                                    throw new ArgumentException(CoreResource.UnsupportedColumnCondition, nameof(request));
                                }
                            }
                        }

                    }
                    // Indicate that the float edit date should be included.
                    dataset.private_IncludeFloatEditDate = true;

                    // Retrieve the search results.
                    Recordset recordset = disableLockHintReadCommittedLock ? dataset.private_BuildRecordset(parameter, disableLockHintReadCommittedLock) : dataset.BuildRecordset(parameter);
                    // Determine whether a count of matching rows should be returned.  If the count
                    // field is a non-null value, then a count was requested and we need to fill it in.
                    if (matchingRows != null)
                    {
                        // Read after the build, because the dataset fills the count while it
                        // builds the recordset.
                        matchingRows = dataset.CountOfMatchingRecords;
                    }

                    // The table is named after the request table, and its primary key column is
                    // taken from the table metadata.
                    dataTable = new CoreDataTable(recordset, request.Table.Name, request.Table.PrimaryKeyColumn.Name);

                }
                finally
                {
                    // The dataset is released whether or not the build succeeded; the recordset is
                    // now owned by dataTable.
                    if (System.Runtime.InteropServices.Marshal.IsComObject(dataset)) System.Runtime.InteropServices.Marshal.ReleaseComObject(dataset);
                }

                // Return the data retrieved.
                CoreDataTable dtResult = dataTable;
                // Once cleared, the finally block no longer disposes, so an exception thrown in
                // the keyword step below leaves dtResult to the garbage collector.
                dataTable = null;
                // Reread from the request because the local may point to the rebuilt condition.
                fc = request.Condition as FilterCondition;

                if (fc != null && fc.Search is Engine.Types.Searches.UserSearch)
                {
                    var userSearch = (Engine.Types.Searches.UserSearch)fc.Search;

                    // Quick and full-text searches run again through search criteria with the
                    // search string. The main result is then cut down to the rows that search
                    // returns, in that search's order.
                    if (userSearch.SearchType == Engine.Types.Searches.SearchType.Quick || userSearch.SearchType == Engine.Types.Searches.SearchType.FullText)
                    {
                        var searchCriteria = userSearch.CreateSearchCriteria();
                        searchCriteria.SearchString = userSearch.SearchString;
                        var columns = searchCriteria.SearchResultsList.Columns;

                        // The same lock-hint choice as the main load is kept for this second
                        // query.
                        DataTable keywordResults = disableLockHintReadCommittedLock ? this.LoadDataHelper(searchCriteria, disableLockHintReadCommittedLock) : this.LoadData(searchCriteria);

                        // Clone copies the schema only; Clear makes sure the buffer starts empty.
                        DataTable newTable = dtResult.Clone();
                        newTable.Clear();

                        // Find primary key columns for both tables
                        DataColumn resultKeyColumn = null;
                        DataColumn keywordKeyColumn = null;

                        // The key column of each table is the first column marked Unique, so both
                        // tables must carry a unique key column for the match to work.
                        foreach (DataColumn column in dtResult.Columns)
                        {
                            if (column.Unique)
                            {
                                resultKeyColumn = column;
                                break;
                            }
                        }

                        foreach (DataColumn column in keywordResults.Columns)
                        {
                            if (column.Unique)
                            {
                                keywordKeyColumn = column;
                                break;
                            }
                        }

                        // Nested loop: rows are kept in keyword-result order, and rows of the main
                        // result that the keyword search did not return are dropped. Cost grows as
                        // keyword rows times main rows.
                        foreach (DataRow row in keywordResults.Rows)
                        {
                            foreach (DataRow resultRow in dtResult.Rows)
                            {
                                // Both keys go through Id.Create and ToString so that byte-array
                                // and Id values compare equal.
                                if (Id.Create(row[keywordKeyColumn]).ToString() == Id.Create(resultRow[resultKeyColumn]).ToString())
                                {
                                    newTable.ImportRow(resultRow);
                                    // The matched row is deleted and committed at once so it
                                    // cannot match a later keyword row, and later scans get
                                    // shorter.
                                    resultRow.Delete();
                                    dtResult.AcceptChanges();
                                    break;
                                }
                            }
                        }

                        // dtResult is refilled from the ordered copy, keeping its identity and its
                        // recordset binding.
                        dtResult.Clear();
                        foreach (DataRow r in newTable.Rows)
                            dtResult.ImportRow(r);
                    }
                }

                // For other search types, dtResult is returned in the dataset's order without
                // filtering.
                return dtResult;


            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Shared catch for the load and for the keyword re-query.
                throw COMExceptionConverter.Convert(ex);
            }
            finally
            {
                // Non-null only when a failure happened before ownership passed on.
                dataTable?.Dispose();
            }
        }

        /// <summary>
        /// Saves data in the given table to the database.
        /// </summary>
        /// <param name="request">Encapsulates the table and criteria for saving data from the data table.</param>
        /// <param name="data">Contains data to save to the database.</param>
        /// <exception cref="ArgumentNullException">request or data is a null reference.</exception>
        /// <exception cref="ArgumentException">When data contains errors.</exception>
        public void SaveData(TableDataRequest request, DataTable data)
        {
            // Validate the request and data.
            if (request == null)
            {
                // Checked here as well as in Validate so that the exception names this argument.
                throw new ArgumentNullException(nameof(request));
            }

            TableDataRequest.Validate(request);

            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            // Rows carrying errors are refused before any COM work, so nothing partial is written.
            if (data.HasErrors)
            {
                throw new ArgumentException(CoreResource.DataTableHasErrors, nameof(data));
            }

            // Determine the type of data being saved.  We will attempt to optimize the case where the
            // data contains a CoreDataTable, which does not require us to re-request the recordset from
            // the dataset and update it.
            if (data.GetType() != typeof(CoreDataTable))
            {
                // Any other DataTable, including subclasses of CoreDataTable, goes through a
                // scratch recordset that is built and filled row by row.
                SaveDataRequest(request, data);
            }
            else
            {
                try
                {
                    // From the request, we need to get at least the table name, whether permissions should be
                    // ignored, and whether to use the specified create user ID (if any).
                    IPrivate_Dataset dataset = (IPrivate_Dataset)m_system.CreateDataset();
                    try
                    {
                        // ADO will figure out which table we're talking about based on the updated recordset,
                        // but we must set the table name so that if the recordset is inconsistent with the
                        // table, the COM call will catch the error.
                        dataset.TableName = data.TableName;

                        // We can't use our wrapper class here, because the information that we need may only exist in
                        // the parameters and not in the data itself.
                        dataset.IgnorePermissions = request.IgnorePermissions;
                        // Only this path passes UseSpecifiedCreateUserId on; the scratch-table
                        // path does not set it.
                        dataset.private_UseSpecifiedCreateUserId = request.UseSpecifiedCreateUserId;

                        // Tell the dataset to save this recordset.
                        CoreDataTable coreDataTable = (CoreDataTable)data;
                        // The recordset already holds the table's edits, because CoreDataTable
                        // keeps it in step.
                        dataset.SaveRecordset(coreDataTable.Recordset);

                        // Synchronize the rows, columns and values of the recordset with those of the data table.
                        // We don't have to do this, but it's an extra step to make sure that the DataTable didn't get out
                        // of sync with the Recordset through some unknown bug.
                        coreDataTable.Resync();

                        // Accept the changes made to the data table; this step is required since we don't call Merge here (which
                        // implicitly calls AcceptChanges).
                        data.AcceptChanges();
                    }
                    finally
                    {
                        // The dataset is released even when the save throws, and the table keeps
                        // any pending changes in that case.
                        if (System.Runtime.InteropServices.Marshal.IsComObject(dataset)) System.Runtime.InteropServices.Marshal.ReleaseComObject(dataset);
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
            }
        }

        /// <summary>
        /// Saves data in the given table to the database.
        /// </summary>
        /// <param name="request">Encapsulates the table and criteria for saving data from the data table.</param>
        /// <param name="data">Contains data to save to the database.</param>
        /// <exception cref="ArgumentNullException">request or data is a null reference.</exception>
        private void SaveDataRequest(TableDataRequest request, DataTable data)
        {
            // Wrap all of the COM object interaction in a try/catch.
            try
            {
                // The scratch table has the request's schema and no rows. It is disposed, together
                // with its recordset, when the save ends.
                using (CoreDataTable scratchTable = (CoreDataTable)NewData(request, true))
                {
                    // The caller's edits are written into this recordset, not into the caller's
                    // table.
                    Recordset transientRecordset = scratchTable.Recordset;

                    // Copy changes to the transient data table.
                    CopyChanges(data, transientRecordset);

                    // Synchronize the metadata with the scratch recordset so that when we save the recordset,
                    // the field metadata will match the database-side recordset.
                    scratchTable.Resync();

                    // We use IPrivate_Dataset instead of our wrapper class here because ISystemServices::SaveData does not
                    // require the "request" parameter to contain all of the relevant data, or any data at all, really.
                    // It may be possible for this code to use the data that was passed into ISystemServices::SaveData instead
                    // of the request, but so far we don't need that functionality.
                    IPrivate_Dataset dataset = (IPrivate_Dataset)m_system.CreateDataset();
                    try
                    {
                        // ADO will figure out which table we're talking about based on the updated recordset,
                        // but we must set the table name so that if the recordset is inconsistent with the
                        // table, the COM call will catch the error.
                        dataset.TableName = data.TableName;

                        // We can't use our wrapper class here, because the information that we need may only exist in
                        // the parameters and not in the data itself.
                        dataset.IgnorePermissions = request.IgnorePermissions;

                        // Perform the save operation.
                        dataset.SaveRecordset(transientRecordset);

                        // Synchronize the rows, columns and values of the recordset with those of the data table.
                        // We don't have to do this, but it's an extra step to make sure that the DataTable didn't get out
                        // of sync with the Recordset through some unknown bug.
                        scratchTable.Resync();

                        // Accept the changes made to the scratch table.
                        scratchTable.AcceptChanges();

                        // Remove the added rows from the submitted table.
                        List<DataRow> addedRows = new List<DataRow>();

                        // Iterate the rows in a non-re-entrant manner.
                        foreach (DataRow rowItem in data.Rows)
                        {
                            // Added rows are removed from the caller's table because Merge brings
                            // them back from the scratch table under their saved IDs. Leaving them
                            // in would duplicate them beside their temporary-ID copies.
                            if (rowItem.RowState == DataRowState.Added)
                            {
                                addedRows.Add(rowItem);
                            }
                        }

                        // Delete all the added rows we found.
                        foreach (DataRow row in addedRows)
                        {
                            // Deleting an Added row detaches it outright instead of marking it
                            // Deleted.
                            row.Delete();
                        }

                        // Set column name to submitted data's column name as column name might have changed after saving.
                        if (scratchTable.PrimaryKey[0].ColumnName.Equals(data.PrimaryKey[0].ColumnName, StringComparison.OrdinalIgnoreCase))
                        {
                            scratchTable.PrimaryKey[0].ColumnName = data.PrimaryKey[0].ColumnName;
                        }
                        
                        // Copy the saved data to the original data table.
                        data.AcceptChanges();
                        // Merge adds the newly saved rows and updates existing rows by primary
                        // key.
                        data.Merge(scratchTable);

                        // Accept the changes made to the data table.
                        data.AcceptChanges();
                    }
                    finally
                    {
                        // The scratch table is disposed by the using block after this release.
                        if (System.Runtime.InteropServices.Marshal.IsComObject(dataset)) System.Runtime.InteropServices.Marshal.ReleaseComObject(dataset);
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Copy added rows from dataTable to transientRecordset.
        /// </summary>
        /// <param name="dataTable">Data table with added rows.</param>
        /// <param name="recordset">The recordset to get the added rows.</param>
        private static void CopyChanges(DataTable dataTable, Recordset recordset)
        {
            // Caching these values means we're not using a dynamic cast repeatedly to get the
            // extended functionality of CoreDataTable.
            DataColumn primaryKeyColumn = CoreDataTable.GetPrimaryKeyColumn(dataTable);
            // Rn_Edit_Date is used as the concurrency stamp only when the table has no
            // Rn_Float_Edit_Date column; otherwise editDateColumn stays null.
            DataColumn editDateColumn = !dataTable.Columns.Contains("Rn_Float_Edit_Date") ? dataTable.Columns["Rn_Edit_Date"] : null;
            // @Bookmark is a client-side column with no matching recordset field.
            DataColumn bookmarkColumn = dataTable.Columns.Contains("@Bookmark") ? dataTable.Columns["@Bookmark"] : null;

            // Assuming that the column names in the recordset and data table match exactly but their order
            // may vary, we should optimize our inner loop by caching references to CoreField objects and their
            // corresponding DataColumn objects in case the recordset gets very large.
            Dictionary<DataColumn, Field> columnFieldMap = new Dictionary<DataColumn, Field>();

            // Use the columns of the data table to cache field and column references; this assumes
            // that the data table has all columns that exist in the recordset.
            foreach (DataColumn column in dataTable.Columns)
            {
                // Only include a reference for columns other than the bookmark column. Including it would
                // cause problems in the save operation.
                if (column != bookmarkColumn)
                {
                    // Every other column must exist in the recordset with the same name, or the
                    // Fields lookup fails here before any row is touched.
                    columnFieldMap.Add(column, recordset.Fields[column.ColumnName]);
                }
            }

            // Iterate over affected rows.  It's possible that there were modified rows, which we must update
            // within the recordset.  The alternative would be to eliminate them from the recordset and then
            // add them back, which could have unwanted side effects like changing their row ID.
            foreach (DataRow row in dataTable.Rows)
            {
                // Ideally we would iterate column-by-column and update the recordset only if the column value
                // has changed.  Unfortunately the ADO Recordset doesn't give us a way to do this (i.e. it returns
                // DB_E_BADACCESSORFLAGS is if the accessor type is adAccessorProtected).
                if (row.RowState == DataRowState.Added)
                {
                    // When adding a row, we can just copy the current values to set the fields.
                    recordset.AddNew();
                    foreach (KeyValuePair<DataColumn, Field> columnFieldPair in columnFieldMap)
                    {
                        // Don't set the primary key value if it's temporary.
                        if (columnFieldPair.Key != primaryKeyColumn || !Id.IsIdTemporary(row[primaryKeyColumn, DataRowVersion.Current]))
                        {
                            columnFieldPair.Value.Value = row[columnFieldPair.Key, DataRowVersion.Current];
                        }
                    }
                }
                else if (row.RowState == DataRowState.Modified)
                {
                    // A modified row is rebuilt in two steps. First its original values are
                    // written and committed as the record's baseline, then its current values go
                    // on top, so the save sees an edit against the values that were read.
                    recordset.AddNew();

                    foreach (KeyValuePair<DataColumn, Field> columnFieldPair in columnFieldMap)
                    {
                        // Don't set the primary key value if it's temporary.
                        if (columnFieldPair.Key != primaryKeyColumn || !Id.IsIdTemporary(row[primaryKeyColumn, DataRowVersion.Original]))
                        {
                            columnFieldPair.Value.Value = row[columnFieldPair.Key, DataRowVersion.Original];
                        }
                    }

                    // Set float_edit_date value only when it has original value.
                    if (editDateColumn != null)
                    {
                        // The original edit date is copied into the float field for the
                        // concurrency check.
                        recordset.Fields["Rn_Float_Edit_Date"].Value = row[editDateColumn, DataRowVersion.Original];
                    }

                    // Commits only the baseline of the current record to the client-side batch.
                    // The later assignments then register as changes to that record.
                    recordset.UpdateBatch(AffectEnum.adAffectCurrent);

                    // Set column values to approriate values. Setting column values after the update will allow the column
                    // values to replace any default values from the database.
                    foreach (KeyValuePair<DataColumn, Field> columnFieldPair in columnFieldMap)
                    {
                        // Don't set the primary key value if it's temporary.
                        if (columnFieldPair.Key != primaryKeyColumn || !Id.IsIdTemporary(row[primaryKeyColumn, DataRowVersion.Current]))
                        {
                            columnFieldPair.Value.Value = row[columnFieldPair.Key, DataRowVersion.Current];
                        }
                    }
                }
            }

            // Retrieve a data table containing just the deleted rows.  We cannot delete the rows from the recordset;
            // DataServer::RequestData did a runtime query - there are no design-time query parameters that tie this SQL statement
            // to the rows in the data table.
            DataTable deletedRows = dataTable.GetChanges(DataRowState.Deleted);

            if (deletedRows != null)
            {
                // Looked up again on the copy, because the column objects belong to the copied
                // table.
                primaryKeyColumn = CoreDataTable.GetPrimaryKeyColumn(deletedRows);
                IPrivate_Recordset privateRecordset = (IPrivate_Recordset)recordset;
                foreach (DataRow row in deletedRows.Rows)
                {
                    // Add rows deleted in the data table to the recordset's internal list of deleted record IDs,
                    // if the row's ID is not a temporary ID (since such deleted rows could not have been added
                    // to the recordset prior to the deletion).
                    if (!Id.IsIdTemporary(row[primaryKeyColumn, DataRowVersion.Original]))
                    {
                        // Records deleted with a temporary ID never reached the database, so only
                        // permanent IDs are queued.
                        privateRecordset.AddDeletedRecordId(row[primaryKeyColumn, DataRowVersion.Original]);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes records from the given table with the given IDs.
        /// </summary>
        /// <param name="table">The table of the rows to delete.</param>
        /// <param name="ignorePermissions">Indicates whether permissions should be ignored.</param>
        /// <param name="ids">The IDs of the rows to delete.</param>
        /// <exception cref="ArgumentNullException">table or ids is a null reference.</exception>
        /// <remarks>
        /// The user must have level 3 permissions on the records being deleted; no other permission
        /// check exists.
        /// </remarks>
        public void DeleteRows(Table table, bool ignorePermissions, params Id[] ids)
        {
            // Validate the table and row IDs arguments.
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }

            // An empty array is refused with the same exception as null.
            if (ids == null || ids.Length == 0)
            {
                throw new ArgumentNullException(nameof(ids));
            }

            try
            {
                IPrivate_Dataset dataset = (IPrivate_Dataset)m_system.CreateDataset();
                try
                {
                    // Records are deleted one at a time. A COM failure stops the loop, and records
                    // already deleted stay deleted.
                    dataset.TableId = table.Id.ToByteArray();
                    dataset.IgnorePermissions = ignorePermissions;
                    foreach (Id rowId in ids)
                    {
                        // Null entries in ids are skipped without error.
                        if (!(rowId == null))
                        {
                            // Do the actual delete.
                            dataset.DeleteRecord(rowId.ToByteArray());
                        }
                    }
                }
                finally
                {
                    if (System.Runtime.InteropServices.Marshal.IsComObject(dataset)) System.Runtime.InteropServices.Marshal.ReleaseComObject(dataset);
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Loads a range of descriptors based on the requested number of descriptors,
        /// starting point, and retrieval direction.
        /// </summary>
        /// <param name="request">Encapsulates the request for descriptors.</param>
        /// <returns>A collection of descriptors.</returns>
        /// <exception cref="ArgumentNullException">request is a null reference.</exception>
        /// <exception cref="ArgumentException">StartId and StartPrefix are both unspecified, and RetrievalDirection is Preceding.</exception>
        public override DescriptorDictionary LoadDescriptors(DescriptorRequest request)
        {
            // Validate the arguments.
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (request.Table == null)
            {
                throw new ArgumentException(CoreResource.DescriptorRequestNullTable, nameof(request));
            }

            // Going backwards needs a starting point: either a start ID or a non-empty prefix.
            if (request.StartId == null && string.IsNullOrEmpty(request.StartPrefix) && request.RetrievalDirection == RetrievalDirection.Preceding)
            {
                throw new ArgumentException(CoreResource.PrecedingRetrievalDisallowed, nameof(request));
            }

            try
            {
                // Map the descriptor request parameters to the COM system method parameters.
                SortDirectionEnum sortDirection = (request.SortDirection == SortDirection.Ascending) ?
                    SortDirectionEnum.SortDirectionAscending :
                    SortDirectionEnum.SortDirectionDescending;

                bool succeedingRetrieval = request.RetrievalDirection == RetrievalDirection.Succeeding;

                // Absent optional values go to COM as null; an empty prefix is sent as null too.
                object startId = (request.StartId == null) ? null : request.StartId.ToByteArray();
                string startPrefix = string.IsNullOrEmpty(request.StartPrefix) ? null : request.StartPrefix;

                // Map the search details to the COM system method parameters.
                object searchId = (request.SearchId == null) ? null : request.SearchId.ToByteArray();

                // Convert the search parameters to binary blobs.
                object[] searchParameterValues = request.SearchParameterValues.ToArray();
                // Id values inside the search parameters are turned into byte arrays before
                // crossing to COM.
                Id.ConvertIdsToByteArrays(ref searchParameterValues, false);

                // Call the COM system method to load the descriptors.
                IRItems descriptors = m_system.private_LoadDescriptors(
                    request.Table.Id.ToByteArray(),
                    startId, startPrefix, request.MaxCount,
                    sortDirection, succeedingRetrieval, searchId, searchParameterValues);

                // Populate the descriptors.
                DescriptorDictionary returnValue = new DescriptorDictionary(descriptors.Count);
                foreach (IRItem item in descriptors)
                {
                    returnValue.Add(Id.Create(item.ItemId), item.ItemName);
                }

                return returnValue;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Retrieves data as specified by a search criteria object.
        /// </summary>
        /// <param name="searchCriteria">The search criteria object.</param>
        /// <returns>A DataTable that contains the columns specified by the search criteria.</returns>
        /// <exception cref="ArgumentNullException">searchCriteria is a null reference.</exception>
        public override DataTable LoadData(SearchCriteria searchCriteria)
        {
            return this.LoadDataHelper(searchCriteria, OverrideContext.Current?.DisableLockHintReadCommittedLock ?? false);
        }

        /// <summary>
        /// Retrieves data as specified by a search criteria object, and provides the number of matching rows.
        /// </summary>
        /// <param name="searchCriteria">The search criteria object.</param>
        /// <param name="matchingRows">Returns the number of rows matched by the search criteria object.</param>
        /// <returns>A DataTable that contains the columns specified by the search criteria.</returns>
        /// <exception cref="ArgumentNullException">searchCriteria is a null reference.</exception>
        public override DataTable LoadData(SearchCriteria searchCriteria, out int matchingRows)
        {
            return this.LoadDataHelper(searchCriteria, out matchingRows, OverrideContext.Current?.DisableLockHintReadCommittedLock ?? false);
        }

        /// <summary>
        /// Retrieves data as specified by a search criteria object, optionally ignoring permissions.
        /// </summary>
        /// <param name="searchCriteria">The search criteria object.</param>
        /// <param name="ignorePermissions">Indicates whether to ignore permissions.</param>
        /// <returns>A DataTable that contains the columns specified by the search criteria.</returns>
        /// <exception cref="ArgumentNullException">searchCriteria is a null reference.</exception>
        public DataTable LoadData(SearchCriteria searchCriteria, bool ignorePermissions)
        {
            // The count is not requested, so the Nullable is left without a value.
            int? matchingRows = null;

            return this.LoadDataRequestHelper(searchCriteria, ignorePermissions, ref matchingRows, OverrideContext.Current?.DisableLockHintReadCommittedLock ?? false);
        }

        /// <summary>
        /// Retrieves data as specified by a search criteria object, optionally ignoring permissions and
        /// providing the number of matching rows.
        /// </summary>
        /// <param name="searchCriteria">The search criteria object.</param>
        /// <param name="ignorePermissions">Indicates whether to ignore permissions.</param>
        /// <param name="matchingRows">Returns the number of rows matched by the search criteria object.</param>
        /// <returns>A DataTable that contains the columns specified by the search criteria.</returns>
        /// <exception cref="ArgumentNullException">searchCriteria is a null reference.</exception>
        public DataTable LoadData(SearchCriteria searchCriteria, bool ignorePermissions, out int matchingRows)
        {
            // A non-null starting value asks for a count; see the request overload.
            int? count = 0;

            // Load the data.
            DataTable result = this.LoadDataRequestHelper(searchCriteria, ignorePermissions, ref count, OverrideContext.Current?.DisableLockHintReadCommittedLock ?? false);

            matchingRows = count.Value;
            return result;
        }

        /// <summary>
        /// Retrieves data as specified by a search criteria object, optionally ignoring permissions and
        /// providing the number of matching rows.
        /// </summary>
        /// <param name="searchCriteria">The search criteria object.</param>
        /// <param name="ignorePermissions">Indicates whether to ignore permissions.</param>
        /// <param name="matchingRows">Returns the number of rows matched by the search criteria object.</param>
        /// <returns>A DataTable that contains the columns specified by the search criteria.</returns>
        /// <exception cref="ArgumentNullException">searchCriteria is a null reference.</exception>
        private DataTable LoadDataRequest(SearchCriteria searchCriteria, bool ignorePermissions, ref int? matchingRows)
        {
            return this.LoadDataRequestHelper(searchCriteria, ignorePermissions, ref matchingRows, false);
        }

        /// <summary>
        /// Retrieves data as specified by a search criteria object, optionally ignoring permissions and
        /// providing the number of matching rows.
        /// </summary>
        /// <param name="searchCriteria">The search criteria object.</param>
        /// <param name="ignorePermissions">Indicates whether to ignore permissions.</param>
        /// <param name="matchingRows">Returns the number of rows matched by the search criteria object.</param>
        /// <param name="disableLockHintReadCommittedLock">Whether to disable lock hint read committed lock.</param>
        /// <returns>A DataTable that contains the columns specified by the search criteria.</returns>
        /// <exception cref="ArgumentNullException">searchCriteria is a null reference.</exception>
        private DataTable LoadDataRequestHelper(SearchCriteria searchCriteria, bool ignorePermissions, ref int? matchingRows, bool disableLockHintReadCommittedLock)
        {
            bool ignorePermissionsResetPending;

            // Only the permission-ignoring path is handled here. Otherwise the work goes to the
            // base class or the lock-hint helper.
            if (ignorePermissions)
            {
                if (searchCriteria == null)
                {
                    throw new ArgumentNullException(nameof(searchCriteria));
                }

                ignorePermissionsResetPending = false;
                try
                {
                    // DumpToUnmanaged ensures that languageId is up-to-date.
                    searchCriteria.DumpToUnmanaged();

                    ((IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria).private_IgnorePermissions = true;
                    // Set right after the flag goes on, so the catch block knows to switch it off.
                    // The flag stays on the shared criteria object and would affect later loads if
                    // it were left set.
                    ignorePermissionsResetPending = true;

                    // We use the CountOfMatchingRecordsRequestFlag here rather than calling IRSearchCriteria::IsRecordCountExceeded, which
                    // determines the count of matching records in a separate operation.
                    ((IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria).CountOfMatchingRecordsRequestFlag = matchingRows != null;
                    // The private loader is used only when the lock hint is disabled.
                    Recordset recordset = disableLockHintReadCommittedLock ? ((IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria).private_LoadSearchResults(disableLockHintReadCommittedLock) : searchCriteria.IRSearchCriteria.LoadSearchResults();

                    ((IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria).private_IgnorePermissions = false;
                    // The flag is off again, so a later failure needs no reset.
                    ignorePermissionsResetPending = false;

                    // Table name and key field come from the criteria's result list, not from the
                    // caller.
                    IRTable table = ((IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria).ListView.BaseSRL.Table;
                    if (matchingRows != null)
                    {
                        matchingRows = ((IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria).CountOfMatchingRecords;
                    }

                    return new CoreDataTable(recordset, table.TableName, table.PrimaryKeyField.FieldName);
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    // We should never forget to reset this flag!
                    if (ignorePermissionsResetPending)
                    {
                        try
                        {
                            ((IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria).private_IgnorePermissions = false;
                        }
                        catch (System.Runtime.InteropServices.COMException iex)
                        {
                            throw COMExceptionConverter.Convert(iex);
                        }
                    }
                    throw COMExceptionConverter.Convert(ex);
                }
            }

            if (matchingRows != null)
            {
                int rowCount = 0;
                // No permission override: a count was requested, so the counting overloads are
                // used.
                DataTable dataTable = disableLockHintReadCommittedLock ? this.LoadDataHelper(searchCriteria, out rowCount, disableLockHintReadCommittedLock) : base.LoadData(searchCriteria, out rowCount);

                matchingRows = rowCount;

                return dataTable;
            }

            // No count requested: plain load with the same lock-hint choice.
            return disableLockHintReadCommittedLock ? this.LoadDataHelper(searchCriteria, disableLockHintReadCommittedLock) : base.LoadData(searchCriteria);
        }

        /// <summary>
        /// Retrieves data from a given mail merge, optionally ignoring permissions.
        /// </summary>
        /// <param name="mailMerge">The mail merge.</param>
        /// <param name="filterType">The type of filter to use.</param>
        /// <param name="id">The ID of the specific record to use; when filterType is None, id is ignored.</param>
        /// <param name="parameters">The optional parameters; can be null.</param>
        /// <param name="ignorePermissions">Indicates whether to ignore permissions.</param>
        /// <returns>A DataTable containing the data retrieved from the mail merge.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="mailMerge"/> is a null reference.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="filterType"/> is not None and <paramref name="id"/> is a null reference.</exception>
        public DataTable LoadData(MailMerge mailMerge, MailMergeFilterType filterType, Id id, object[] parameters, bool ignorePermissions)
        {
            // Validate the arguments.
            if (ignorePermissions)
            {
                // The null checks apply only on this path; the other path leaves validation to the
                // base overload.
                if (mailMerge == null)
                {
                    throw new ArgumentNullException(nameof(mailMerge));
                }

                if (filterType != MailMergeFilterType.None && id == null)
                {
                    throw new ArgumentNullException(nameof(id));
                }

                try
                {
                    IRLetterExpress letterExpress = mailMerge.IRLetterExpress;
                    Table table = mailMerge.Table;

                    // Convert the Id parameters to byte arrays.
                    Id.ConvertIdsToByteArrays(ref parameters, true);

                    // Convert a null array of parameters into Type.Missing.
                    object parametersObject = (parameters == null) ? Type.Missing : parameters;

                    // Build the recordset.
                    // Mail-merge tables have no primary key column.
                    return new CoreDataTable(
                        m_system.private_BuildMailMergeRecordset(letterExpress, filterType, id == null ? null : id.ToByteArray(), parametersObject),
                        table.Name, null);
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
            }

            return this.LoadData(mailMerge, filterType, id, parameters);
        }

        /// <summary>
        /// Retrieves data from a given mail merge, optionally ignoring permissions.
        /// </summary>
        /// <param name="mailMerge">The mail merge.</param>
        /// <param name="searchCriteria">The search criteria object.</param>
        /// <param name="ignorePermissions">Indicates whether to ignore permissions.</param>
        /// <returns>A DataTable containing the data retrieved from the mail merge.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="mailMerge"/> is a null reference.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="searchCriteria"/> is a null reference.</exception>
        public DataTable LoadData(MailMerge mailMerge, SearchCriteria searchCriteria, bool ignorePermissions)
        {
            bool ignorePermissionsResetPending;

            // Validate the arguments.
            if (ignorePermissions)
            {
                if (mailMerge == null)
                {
                    throw new ArgumentNullException(nameof(mailMerge));
                }

                if (searchCriteria == null)
                {
                    throw new ArgumentNullException(nameof(searchCriteria));
                }

                ignorePermissionsResetPending = false;
                try
                {
                    // DumpToUnmanaged ensures that languageId is up-to-date.
                    searchCriteria.DumpToUnmanaged();

                    ((IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria).private_IgnorePermissions = true;
                    // Same flag guard as the search-criteria load.
                    ignorePermissionsResetPending = true;

                    IRLetterExpress letterExpress = mailMerge.IRLetterExpress;
                    Table table = mailMerge.Table;
                    // The criteria keep the permission override while the letter builds its
                    // recordset.
                    Recordset recordset = ((IPrivate_LetterExpress)letterExpress).BuildRecordset2((IRSearchCriteria4)searchCriteria.IRSearchCriteria);

                    ((IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria).private_IgnorePermissions = false;
                    ignorePermissionsResetPending = false;

                    return new CoreDataTable(recordset, table.Name, null);
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    // We should never forget to reset this flag!
                    if (ignorePermissionsResetPending)
                    {
                        try
                        {
                            ((IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria).private_IgnorePermissions = false;
                        }
                        catch (System.Runtime.InteropServices.COMException iex)
                        {
                            throw COMExceptionConverter.Convert(iex);
                        }
                    }
                    throw COMExceptionConverter.Convert(ex);
                }
            }

            return this.LoadData(mailMerge, searchCriteria);
        }

        /// <summary>
        /// Loads the data of a mail merge whose definition is not saved yet, built from the caller's copy.
        /// </summary>
        internal override DataTable LoadUnsavedMailMergeData(UserMailMerge mailMerge, MailMergeFilterType filterType, Id id, object[] parameters)
        {
            return this.LoadUnsavedMailMergeData(mailMerge, null, (LEFilterType)filterType, id, parameters);
        }

        internal override Task<DataTable> LoadUnsavedMailMergeDataAsync(UserMailMerge mailMerge, MailMergeFilterType filterType, Id id, object[] parameters)
        {
            return Task.FromResult(this.LoadUnsavedMailMergeData(mailMerge, filterType, id, parameters));
        }

        /// <summary>
        /// Loads the data of an unsaved mail merge for the rows of the given search criteria.
        /// </summary>
        internal override DataTable LoadUnsavedMailMergeData(UserMailMerge mailMerge, SearchCriteria searchCriteria)
        {
            try
            {
                searchCriteria.DumpToUnmanaged();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw COMExceptionConverter.Convert(ex);
            }
            return this.LoadUnsavedMailMergeData(mailMerge, (IRSearchCriteria4)searchCriteria.IRSearchCriteria, LEFilterType.filterByNone, null, null);
        }

        internal override Task<DataTable> LoadUnsavedMailMergeDataAsync(UserMailMerge mailMerge, SearchCriteria searchCriteria)
        {
            return Task.FromResult(this.LoadUnsavedMailMergeData(mailMerge, searchCriteria));
        }

        /// <summary>
        /// Builds the unsaved mail merge recordset and sets the merge's descriptor and key columns.
        /// </summary>
        private DataTable LoadUnsavedMailMergeData(UserMailMerge mailMerge, IRSearchCriteria4 searchCriteria, LEFilterType filterType, Id id, object[] parameters)
        {
            Table table = mailMerge.Table;
            try
            {
                IRLEFields descriptorColumns;
                IRLEFields keyColumns;
                Recordset recordset = m_system.private_BuildLERecordset3(
                    mailMerge.GetMailMergeDefinition(), (int)mailMerge.JoinType, table.Id.ToByteArray(),
                    mailMerge.FilterId == null ? null : mailMerge.FilterId.ToByteArray(),
                    searchCriteria, filterType, id == null ? null : id.ToByteArray(), parameters,
                    out descriptorColumns, out keyColumns);
                mailMerge.DescriptorColumns = SystemMailMergeColumnCollection.Create(descriptorColumns);
                mailMerge.KeyColumns = SystemMailMergeColumnCollection.Create(keyColumns);
                // Mail-merge tables have no primary key column.
                return new CoreDataTable(recordset, table.Name, null);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw COMExceptionConverter.Convert(ex);
            }
        }

        /// <summary>
        /// Recalculates data from the given rows if the resulting source column is a calculation column.
        /// Exception is thrown if data rows and source columns are not specified or the rows are not found.
        /// </summary>
        /// <param name="table">The table of the rows to refresh.</param>
        /// <param name="ids">The IDs of the rows with calculated column values to recalculate.</param>
        /// <exception cref="ArgumentNullException">table or ids is a null reference.</exception>
        public void RecalculateRows(Table table, params Id[] ids)
        {
            // Validate the table and row IDs arguments.
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }

            // An empty array is refused with the same exception as null.
            if (ids == null || ids.Length == 0)
            {
                throw new ArgumentNullException(nameof(ids));
            }

            try
            {
                // One COM call per row; a failure stops the loop after the rows already
                // recalculated.
                foreach (Id rowId in ids)
                {
                    // Recalculate the rows.
                    m_system.RecalculateRecord(table.Name, rowId.ToByteArray());
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw COMExceptionConverter.Convert(ex);
            }
        }

        #endregion

        #region DataService Member Functions

        #region New Interop Stuff

        /// <summary>
        /// The type of server task to call routines on.
        /// </summary>
        private enum ServerTaskCallType
        {
            /// <summary>
            /// None.  The server task is not called, but routines are performed directly.
            /// </summary>
            None,

            /// <summary>
            /// Managed.  The managed version of the server task is called.
            /// </summary>
            Managed,

            /// <summary>
            /// Legacy.  The legacy version of the server task is called.
            /// </summary>
            Interop
        }

        /// <summary>
        /// Data service actual implementation of NewData in DataTemplate class.
        /// </summary>
        /// <param name="template">The data template.</param>
        /// <param name="parameters">The variant parameters.</param>
        /// <param name="direct">Whether to call the server task.</param>
        /// <returns>The new data in the form of recordsets encapsulated in a DataSet.</returns>
        internal override DataSet NewData(DataTemplate template, ParameterList parameters, bool direct)
        {
            if (template == null)
            {
                throw new ArgumentNullException(nameof(template));
            }

            // direct bypasses any server task, and so does a managed task that does not override
            // this method.
            ServerTaskCallType templateServerTaskCallType = direct ? ServerTaskCallType.None : this.GetServerTaskCallType(template, "NewData");

            // None and Interop both go through IRForm. The Do* calls skip the server task, while
            // the plain calls go through the legacy one.
            if (templateServerTaskCallType != ServerTaskCallType.Managed)
            {
                // Call the new data function.
                try
                {
                    object variantParameters;

                    // Request the new data from the server.
                    variantParameters = parameters != null && parameters.Count > 0 ? parameters.ParameterListObject : null;
                    object recordsets = (templateServerTaskCallType == ServerTaskCallType.None) ? (object)template.IRForm.DoNewFormData(ref variantParameters) : (object)template.IRForm.NewFormData(ref variantParameters);
                    if (null != parameters)
                    {
                        // Updated parameters are copied back so the caller sees values set by the
                        // server.
                        parameters.ParameterListObject = variantParameters;
                    }

                    // Convert the recordsets into a data set.
                    return DataService.FormRecordsetsToDataSet(template, recordsets);
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
            }

            // The task instance is disposed when the call returns.
            using (DataTemplateServerTask serverTask = (DataTemplateServerTask)template.ServerTask.CreateInstance())
            {
                return serverTask.NewData(template, parameters);
            }
        }

        /// <summary>
        /// Data service actual implementation of AddData in DataTemplate class.
        /// </summary>
        /// <param name="template">The data template.</param>
        /// <param name="data">The additional data.</param>
        /// <param name="parameters">The variant parameters.</param>
        /// <param name="direct">Whether to call the server task.</param>
        /// <returns>DataRow ID.</returns>
        internal override Id AddData(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
        {
            if (template == null)
            {
                throw new ArgumentNullException(nameof(template));
            }
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (data.HasErrors)
            {
                // Rows with errors are refused before any save.
                throw new ArgumentException(CoreResource.DataSetHasErrors, nameof(data));
            }

            ServerTaskCallType templateServerTaskCallType = direct ? ServerTaskCallType.None : this.GetServerTaskCallType(template, "AddData");

            if (templateServerTaskCallType != ServerTaskCallType.Managed)
            {
                object variantParameters;

                // Call the add data function.
                try
                {
                    // Request the data from the server.
                    variantParameters = parameters != null && parameters.Count > 0 ? parameters.ParameterListObject : null;
                    // data must be a CoreDataSet on this path, or the cast throws.
                    CoreDataSet coreDataSet = (CoreDataSet)data;
                    object recordsets = coreDataSet.ToRecordsets();
                    // The return value is the ID of the new record.
                    Id result = Id.Create((templateServerTaskCallType == ServerTaskCallType.None) ? (object)template.IRForm.DoAddFormData(recordsets, ref variantParameters) : (object)template.IRForm.AddFormData(recordsets, ref variantParameters));

                    // Synchronize the data set with the fetched recordsets.
                    coreDataSet.Resync();
                    data.AcceptChanges();

                    if (null != parameters)
                    {
                        parameters.ParameterListObject = variantParameters;
                    }

                    return result;
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
            }

            using (DataTemplateServerTask serverTask = (DataTemplateServerTask)template.ServerTask.CreateInstance())
            {
                Id result = serverTask.AddData(template, data, parameters);
                // Committed after the task succeeds, so a failure leaves the changes pending.
                data.AcceptChanges();
                return result;
            }
        }

        /// <summary>
        /// Data service actual implementation of NewSecondaryData in DataTemplate class.
        /// </summary>
        /// <param name="template">The data template.</param>
        /// <param name="secondaryName">The secondary name to get the metadata of.</param>
        /// <param name="table">The data table to load data into.</param>
        /// <param name="parameters">The variant parameters.</param>
        /// <param name="direct">Whether to call the server task.</param>
        internal override void NewSecondaryData(DataTemplate template, string secondaryName, DataTable table, ParameterList parameters, bool direct)
        {
            if (template == null)
            {
                throw new ArgumentNullException(nameof(template));
            }
            // An empty name is refused with the same exception as null.
            if (string.IsNullOrEmpty(secondaryName))
            {
                throw new ArgumentNullException(nameof(secondaryName));
            }
            if (table == null)
            {
                throw new ArgumentNullException(nameof(table));
            }

            ServerTaskCallType templateServerTaskCallType = direct ? ServerTaskCallType.None : this.GetServerTaskCallType(template, "NewSecondaryData");

            if (templateServerTaskCallType != ServerTaskCallType.Managed)
            {
                // Call the new secondary data function.
                try
                {
                    object variantParameters;

                    // Request the data from the server.
                    variantParameters = parameters != null && parameters.Count > 0 ? parameters.ParameterListObject : null;
                    // table must be a CoreDataTable on this path; the form fills its recordset
                    // directly.
                    CoreDataTable coreDataTable = (CoreDataTable)table;
                    Recordset recordset = coreDataTable.Recordset;
                    // Tested on direct rather than on the call type, so a None result from a
                    // non-overriding managed task still calls the legacy NewSecondaryData.
                    if (direct)
                    {
                        template.IRForm.DoNewSecondaryData(secondaryName, ref variantParameters, recordset);
                    }
                    else
                    {
                        template.IRForm.NewSecondaryData(secondaryName, ref variantParameters, recordset);
                    }

                    // Synchronize the data set with the fetched recordsets.
                    coreDataTable.Resync();

                    if (null != parameters)
                    {
                        parameters.ParameterListObject = variantParameters;
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }

                return;
            }

            using (DataTemplateServerTask serverTask = (DataTemplateServerTask)template.ServerTask.CreateInstance())
            {
                serverTask.NewSecondaryData(template, secondaryName, table, parameters);
            }
        }

        /// <summary>
        /// Data service actual implementation of LoadData in DataTemplate class.
        /// </summary>
        /// <param name="template">The data template.</param>
        /// <param name="rowId">The data row identifier.</param>
        /// <param name="parameters">The variant parameters.</param>
        /// <param name="direct">Whether to call the server task.</param>
        /// <returns>The data in the form of recordsets encapsulated in a DataSet.</returns>
        internal override DataSet LoadData(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
        {
            if (template == null)
            {
                throw new ArgumentNullException(nameof(template));
            }
            if (rowId == null)
            {
                throw new ArgumentNullException(nameof(rowId));
            }

            ServerTaskCallType templateServerTaskCallType = direct ? ServerTaskCallType.None : this.GetServerTaskCallType(template, "LoadData");
            if (templateServerTaskCallType != ServerTaskCallType.Managed)
            {
                // Call the load data function.
                try
                {
                    object variantParameters;

                    // Request the data from the server.
                    variantParameters = parameters != null && parameters.Count > 0 ? parameters.ParameterListObject : null;
                    // Tested on direct rather than on the call type; see NewSecondaryData.
                    object recordsets =
                        direct
                            ? template.IRForm.DoLoadFormData(
                                rowId.ToByteArray(),
                                ref variantParameters)
                            : template.IRForm.LoadFormData(
                                rowId.ToByteArray(),
                                ref variantParameters);
                    if (null != parameters)
                    {
                        parameters.ParameterListObject = variantParameters;
                    }

                    // Convert the recordsets into a data set.
                    return DataService.FormRecordsetsToDataSet(template, recordsets);
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
            }

            using (DataTemplateServerTask serverTask = (DataTemplateServerTask)template.ServerTask.CreateInstance())
            {
                return serverTask.LoadData(template, rowId, parameters);
            }
        }

        /// <summary>
        /// Data service actual implementation of SaveData in DataTemplate class.
        /// </summary>
        /// <param name="template">The data template.</param>
        /// <param name="data">The additional data.</param>
        /// <param name="parameters">The variant parameters.</param>
        /// <param name="direct">Whether to call the server task.</param>
        internal override void SaveData(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
        {
            if (template == null)
            {
                throw new ArgumentNullException(nameof(template));
            }
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }
            if (data.HasErrors)
            {
                throw new ArgumentException(CoreResource.DataSetHasErrors, nameof(data));
            }

            ServerTaskCallType templateServerTaskCallType = direct ? ServerTaskCallType.None : this.GetServerTaskCallType(template, "SaveData");
            if (templateServerTaskCallType != ServerTaskCallType.Managed)
            {

                // Call the save data function.
                try
                {
                    object variantParameters;

                    // Convert the data set into recordsets.
                    variantParameters = parameters != null && parameters.Count > 0 ? parameters.ParameterListObject : null;
                    CoreDataSet coreDataSet = (CoreDataSet)data;
                    object recordsets = coreDataSet.ToRecordsets();

                    // Tested on direct rather than on the call type; see NewSecondaryData.
                    if (direct)
                    {
                        template.IRForm.DoSaveFormData(recordsets, ref variantParameters);
                    }
                    else
                    {
                        template.IRForm.SaveFormData(recordsets, ref variantParameters);
                    }
                    // Synchronize the data with the recordsets.
                    coreDataSet.Resync();
                    data.AcceptChanges();

                    if (null != parameters)
                    {
                        parameters.ParameterListObject = variantParameters;
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
            }
            else
            {
                using (DataTemplateServerTask serverTask = (DataTemplateServerTask)template.ServerTask.CreateInstance())
                {
                    serverTask.SaveData(template, data, parameters);
                    data.AcceptChanges();
                }
            }
        }

        /// <summary>
        /// Data service actual implementation of DeleteData in DataTemplate class.
        /// </summary>
        /// <param name="template">The data template.</param>
        /// <param name="rowId">The data row identifier.</param>
        /// <param name="parameters">The variant parameters.</param>
        /// <param name="direct">Whether to call the server task.</param>
        internal override void DeleteData(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
        {
            if (template == null)
            {
                throw new ArgumentNullException(nameof(template));
            }
            if (rowId == null)
            {
                throw new ArgumentNullException(nameof(rowId));
            }

            ServerTaskCallType templateServerTaskCallType = direct ? ServerTaskCallType.None : this.GetServerTaskCallType(template, "DeleteData");
            if (templateServerTaskCallType != ServerTaskCallType.Managed)
            {
                // Call the delete data function.
                try
                {
                    object variantParameters;

                    // Request the data deletion.
                    variantParameters = parameters != null && parameters.Count > 0 ? parameters.ParameterListObject : null;
                    // Tested on direct rather than on the call type; see NewSecondaryData.
                    if (direct)
                    {
                        template.IRForm.DoDeleteFormData(rowId.ToByteArray(), ref variantParameters);
                    }
                    else
                    {
                        template.IRForm.DeleteFormData(rowId.ToByteArray(), ref variantParameters);
                    }
                    if (null != parameters)
                    {
                        parameters.ParameterListObject = variantParameters;
                    }
                }
                catch (System.Runtime.InteropServices.COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
            }
            else
            {
                using (DataTemplateServerTask serverTask = (DataTemplateServerTask)template.ServerTask.CreateInstance())
                {
                    serverTask.DeleteData(template, rowId, parameters);
                }
            }
        }

        // The asynchronous forms run the synchronous ones on the calling thread (see RetrieveDataAndTemplateAsync).
        internal override Task<DataSet> NewDataAsync(DataTemplate template, ParameterList parameters, bool direct)
        {
            return Task.FromResult(this.NewData(template, parameters, direct));
        }

        internal override Task<Id> AddDataAsync(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
        {
            return Task.FromResult(this.AddData(template, data, parameters, direct));
        }

        internal override Task NewSecondaryDataAsync(DataTemplate template, string secondaryName, DataTable table, ParameterList parameters, bool direct)
        {
            this.NewSecondaryData(template, secondaryName, table, parameters, direct);
            return Task.CompletedTask;
        }

        internal override Task<DataSet> LoadDataAsync(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
        {
            return Task.FromResult(this.LoadData(template, rowId, parameters, direct));
        }

        internal override Task SaveDataAsync(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
        {
            this.SaveData(template, data, parameters, direct);
            return Task.CompletedTask;
        }

        internal override Task DeleteDataAsync(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
        {
            this.DeleteData(template, rowId, parameters, direct);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Determines the type of server task that should be called, if one exists.
        /// </summary>
        /// <param name="template">The data template.</param>
        /// <param name="methodName">The name of the method.</param>
        /// <returns>The server task call type.</returns>
        /// <remarks>
        /// This method checks the language ID of the server task, first of all, to look for
        /// managed or workflow server tasks.  If such a server task exists, and overrides the
        /// given method, then the server task type is checked.  If this represents a data
        /// template server task, and the <see cref="FlagIdent.PivotalserverTasks"/> flag specifies
        /// that untyped server task method exceptions are allowed, then the managed version of
        /// the server task is called.
        ///
        /// We perform the reverse lookup for IRForm properties and methods, since, otherwise, the
        /// IRForm.HasServerTask and IRForm.IsNewEntry "has" properties become wrong.
        /// </remarks>
        private ServerTaskCallType GetServerTaskCallType(DataTemplate template, string methodName)
        {
            try
            {
                ServerTask serverTask = template.ServerTask;
                if (serverTask != null)
                {
                    // Managed is returned only when a .NET or workflow task derives from
                    // DataTemplateServerTask, implements this method, and the system allows
                    // untyped server task method exceptions.
                    if (serverTask.IsDotNet || serverTask.IsWorkflow)
                    {
                        if (serverTask.GetServerTaskType().IsSubclassOf(typeof(DataTemplateServerTask)))
                        {
                            if (serverTask.ImplementsDataTemplateMethod(methodName))
                            {
                                if (m_system.private_UntypedServerTaskMethodExceptions)
                                {
                                    return ServerTaskCallType.Managed;
                                }
                            }
                            else
                            {
                                // A managed task that does not override the method means the form
                                // operation runs directly, without any server task.
                                return ServerTaskCallType.None;
                            }
                        }
                    }
                }
                // Everything else, including a managed override while the system flag is off, goes
                // through the legacy form call.
                return ServerTaskCallType.Interop;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw COMExceptionConverter.Convert(ex);
            }
        }

        #endregion
        #endregion
    }
}
