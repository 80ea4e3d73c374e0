using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Pivotal.Interop.ADODBLib;
using Pivotal.Interop.Com;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Diagnostics;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.Server;
using DordeLix.Pivotal.Engine.Types.Database;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using DordeLix.Pivotal.Engine.Types.Searches;
using DordeLix.Pivotal.Engine.Types.ServerTasks;
using Pivotal.Private.Core;
using DordeLix.Pivotal.Engine.Types.Formulas;
using System.Threading.Tasks;
using System.Linq;
using Pivotal.Private.Common;
using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.DataServices.ServerProxy
{
    /// <summary>
    /// The <see cref="ClientDataService"/> class implements the <see cref="DataService"/> on the client
    /// using traditional COM Interop.
    /// </summary>
    public partial class ClientDataService : DataService
    {
        #region Private Fields
        IHelper m_helper;
        #endregion
        #region Interface Methods
        #region DataService Methods
        /// <summary>
        /// Loads the table's descriptors using the specified request.
        /// </summary>
        /// <param name="request">The request settings used to retrieve the descriptors.</param>
        /// <returns>A collection of descriptors for the specified table.</returns>
        /// <exception cref="ArgumentNullException">The request is null.</exception>
        /// <exception cref="ArgumentException">The request is invalid.</exception>
        public override DescriptorDictionary LoadDescriptors(DescriptorRequest request)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                if (request == null)
                    throw new System.ArgumentNullException("request");
                if (request.Table == null)
                    throw new System.ArgumentException(global::Pivotal.Core.CoreResource.DescriptorRequestNullTable, "request");
                if (request.StartId == null && String.IsNullOrEmpty(request.StartPrefix) &&
                    request.RetrievalDirection == RetrievalDirection.Preceding)
                    throw new System.ArgumentException(global::Pivotal.Core.CoreResource.PrecedingRetrievalDisallowed, "request");
                return m_helper.LoadDescriptors(request);
            }
        }
        #endregion
        #region SearchResultsList Methods
        /// <summary>
        /// Loads the data for the specified search criteria.
        /// </summary>
        /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
        /// <param name="notificationRequest">An optional notification request.</param>
        /// <returns>The data table containing the data.</returns>
        /// <exception cref="ArgumentNullException">The <paramref name="searchCriteria"/> or <paramref name="notificationRequest"/> is null.</exception>
        /// <exception cref="ArgumentException">The <paramref name="searchCriteria"/> is invalid or the search criteria is not active while <paramref name="notificationRequest"/> is not null.</exception>
        public DataTable LoadData(SearchCriteria searchCriteria, NotificationRequest notificationRequest)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                if (searchCriteria == null)
                    throw new System.ArgumentNullException("searchCriteria");
                if (notificationRequest == null)
                    throw new System.ArgumentNullException("notificationRequest");
                return m_helper.LoadData(searchCriteria, notificationRequest);
            }
        }

        /// <summary>
        /// Loads the data asynchronously for the specified search criteria.
        /// </summary>
        /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
        /// <param name="notificationRequest">An optional notification request.</param>
        /// <returns>A task resulting in the data table containing the data.</returns>
        /// <exception cref="ArgumentNullException">The <paramref name="searchCriteria"/> or <paramref name="notificationRequest"/> is null.</exception>
        /// <exception cref="ArgumentException">The <paramref name="searchCriteria"/> is invalid or the search criteria is not active while <paramref name="notificationRequest"/> is not null.</exception>
        public async Task<DataTable> LoadDataAsync(SearchCriteria searchCriteria, NotificationRequest notificationRequest)
        {
            using (ProfilerService.StartWorkType(TimedComponent.MiddleTier))
            {
                if (searchCriteria == null)
                    throw new System.ArgumentNullException("searchCriteria");
                if (notificationRequest == null)
                    throw new System.ArgumentNullException("notificationRequest");
                return await m_helper.LoadDataAsync(searchCriteria, notificationRequest).ConfigureAwait(false);
            }
        }
        #endregion
        #region MailMerge Methods
        /// <summary>
        /// Loads the unsaved mail merge data using the specified mail merge and filter type.
        /// </summary>
        /// <param name="mailMerge">The mail merge used to populate the data table.</param>
        /// <param name="filterType">The type of filter used to limit the mail merge data.</param>
        /// <param name="id">The id used to filter the mail merge data.</param>
        /// <param name="parameters">The optional mail merge parameters.</param>
        /// <returns>The filtered mail merge data in a data table.</returns>
        internal override DataTable LoadUnsavedMailMergeData(UserMailMerge mailMerge, MailMergeFilterType filterType, Id id,
            object[] parameters)
        {
            return m_helper.LoadUnsavedMailMergeData(mailMerge, filterType, id, parameters);
        }

        /// <summary>
        /// Loads the unsaved mail merge  data asynchronously using the specified mail merge and filter type.
        /// </summary>
        /// <param name="mailMerge">The mail merge used to populate the data table.</param>
        /// <param name="filterType">The type of filter used to limit the mail merge data.</param>
        /// <param name="id">The id used to filter the mail merge data.</param>
        /// <param name="parameters">The optional mail merge parameters.</param>
        /// <returns>A task resulting in the filtered mail merge data in a data table.</returns>
        internal override async Task<DataTable> LoadUnsavedMailMergeDataAsync(UserMailMerge mailMerge, MailMergeFilterType filterType, Id id,
            object[] parameters)
        {
            return await m_helper.LoadUnsavedMailMergeDataAsync(mailMerge, filterType, id, parameters).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads the unsaved mail merge data using the <paramref name="mailMerge"/>  and specified search criteria.
        /// </summary>
        /// <param name="mailMerge">The mail merge used to populate the data table.</param>
        /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
        /// <returns>The search-filtered mail merge data in a data table.</returns>
        internal override DataTable LoadUnsavedMailMergeData(UserMailMerge mailMerge, SearchCriteria searchCriteria)
        {
            return m_helper.LoadUnsavedMailMergeData(mailMerge, searchCriteria);
        }

        /// <summary>
        /// Loads the search filtered data asynchronously using the <paramref name="mailMerge"/> and specified search criteria.
        /// </summary>
        /// <param name="mailMerge">The mail merge used to populate the data table.</param>
        /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
        /// <returns>A task resulting in the search-filtered mail merge data in a data table.</returns>
        internal override async Task<DataTable> LoadUnsavedMailMergeDataAsync(UserMailMerge mailMerge, SearchCriteria searchCriteria)
        {
            return await m_helper.LoadUnsavedMailMergeDataAsync(mailMerge, searchCriteria).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads the filtered mail merge data using the <paramref name="mailMerge"/>.
        /// </summary>
        /// <param name="mailMerge">The mail merge used to populate the data table.</param>
        /// <param name="filterType">The type of filter used to limit the mail merge data.</param>
        /// <param name="id">The id used to filter the mail merge data.</param>
        /// <param name="parameters">The optional mail merge parameters</param>
        /// <returns>The filtered mail merge data in a data table.</returns>
        internal override DataTable LoadMailMergeData(MailMerge mailMerge, MailMergeFilterType filterType, Id id,
            object[] parameters)
        {
            return m_helper.LoadMailMergeData(mailMerge, filterType, id, parameters);
        }

        /// <summary>
        /// Loads the filtered mail merge data asynchronously using the <paramref name="mailMerge"/>.
        /// </summary>
        /// <param name="mailMerge">The mail merge used to populate the data table.</param>
        /// <param name="filterType">The type of filter used to limit the mail merge data.</param>
        /// <param name="id">The id used to filter the mail merge data.</param>
        /// <param name="parameters">The optional mail merge parameters</param>
        /// <returns>A task resulting in the filtered mail merge data in a data table.</returns>
        internal override async Task<DataTable> LoadMailMergeDataAsync(MailMerge mailMerge, MailMergeFilterType filterType, Id id,
            object[] parameters)
        {
            return await m_helper.LoadMailMergeDataAsync(mailMerge, filterType, id, parameters).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads the search filtered mail merge data using the <paramref name="mailMerge"/> and specified search criteria.
        /// </summary>
        /// <param name="mailMerge">The mail merge used to populate the data table.</param>
        /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
        /// <returns>The search-filtered mail merge data in a data table.</returns>
        internal override DataTable LoadMailMergeData(MailMerge mailMerge, SearchCriteria searchCriteria)
        {
            return m_helper.LoadMailMergeData(mailMerge, searchCriteria);
        }

        /// <summary>
        /// Loads the search filtered data asynchronously using the <paramref name="mailMerge"/> and specified search criteria.
        /// </summary>
        /// <param name="mailMerge">The mail merge used to populate the data table.</param>
        /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
        /// <returns>A task resulting in the search-filtered mail merge data in a data table.</returns>
        internal override async Task<DataTable> LoadMailMergeDataAsync(MailMerge mailMerge, SearchCriteria searchCriteria)
        {
            return await m_helper.LoadMailMergeDataAsync(mailMerge, searchCriteria).ConfigureAwait(false);
        }
        #endregion MailMerge Methods
        #region SearchCriteria Methods
        /// <summary>
        /// Performs a data request for the specified search criteria.
        /// </summary>
        /// <param name="searchCriteria">The search criteria.</param>
        /// <param name="matchingRows">When the method returns, contains the number of matching rows.</param>
        /// <returns>A data table containing the search results.</returns>
        /// <exception cref="System.ArgumentNullException">The searchCriteria is null.</exception>
        internal override DataTable LoadDataRequest(SearchCriteria searchCriteria, ref int? matchingRows)
        {
            if (searchCriteria == null)
                throw new System.ArgumentNullException("searchCriteria");
            return m_helper.LoadDataRequest(searchCriteria, ref matchingRows);
        }

        /// <summary>
        /// Performs a data request for the specified search criteria asynchronously.
        /// </summary>
        /// <param name="searchCriteria">The search criteria.</param>
        /// <param name="includeMatchingRowsCount">When true, includes a query for the number of matching rows.</param>
        /// <returns>A task resulting in the search results and the number of matching rows, if requested</returns>
        /// <exception cref="System.ArgumentNullException">The searchCriteria is null.</exception>
        internal override async Task<(DataTable dataTable, int? matchingRows)> LoadDataRequestAsync(SearchCriteria searchCriteria, bool includeMatchingRowsCount)
        {
            if (searchCriteria == null)
                throw new System.ArgumentNullException("searchCriteria");
            return await m_helper.LoadDataRequestAsync(searchCriteria, includeMatchingRowsCount).ConfigureAwait(false);
        }
        #endregion
        #region SystemProxy Methods
        /// <summary>
        /// Retrieves the data and template.
        /// </summary>
        /// <param name="taskName">The name of the task containing the calculation.</param>
        /// <param name="methodName">The name of the method used to calculate the template and populate the data set.</param>
        /// <param name="calculationParameters">Input and output calculation parameters. On input, these parameters are used by the task's
        /// optional query and calculation methods. On output, the values may be updated by the task's calculation method.</param>
        /// <param name="templateParameters">Input parameters used when the task's optional calculation method is a <see cref="LookupCalculation"/>
        /// or an <see cref="LookupQueryCalculation"/> to calculate a dynamic <see cref="DordeLix.Pivotal.Engine.Types.DataTemplates.DataTemplate"/> based
        /// on the optional data template parameters.</param>
        /// <param name="calculatedTemplate">When the method returns, contains the calculated data template.</param>
        /// <returns>The calculated data set.</returns>
        /// <exception cref="ArgumentNullException">The <paramref name="taskName"/>,
        /// <paramref name="methodName"/>,
        /// or <paramref name="calculationParameters"/> is null.</exception>
        public override DataSet RetrieveDataAndTemplate(string taskName, string methodName,
            ref object[] calculationParameters, ParameterList templateParameters, out DataTemplate calculatedTemplate)
        {
            if (taskName == null)
                throw new System.ArgumentNullException("taskName");
            if (methodName == null)
                throw new System.ArgumentNullException("methodName");
            if (calculationParameters == null)
                throw new System.ArgumentNullException("calculationParameters");
            return m_helper.RetrieveDataAndTemplate(taskName, methodName, ref calculationParameters,
                templateParameters, out calculatedTemplate);
        }

        /// <summary>
        /// Retrieves the data and template.
        /// </summary>
        /// <param name="taskName">The name of the task containing the calculation.</param>
        /// <param name="methodName">The name of the method used to calculate the template and populate the data set.</param>
        /// <param name="calculationParameters">Input and output calculation parameters. On input, these parameters are used by the task's
        /// optional query and calculation methods. On output, the values may be updated by the task's calculation method.</param>
        /// <param name="templateParameters">Input parameters used when the task's optional calculation method is a <see cref="LookupCalculation"/>
        /// or an <see cref="LookupQueryCalculation"/> to calculate a dynamic <see cref="DordeLix.Pivotal.Engine.Types.DataTemplates.DataTemplate"/> based
        /// on the optional data template parameters.</param>
        /// <returns>A task resulting in the calculated data set.</returns>
        /// <exception cref="ArgumentNullException">The <paramref name="taskName"/>,
        /// <paramref name="methodName"/>,
        /// or <paramref name="calculationParameters"/> is null.</exception>
        public override async Task<(DataSet dataSet, object[] calculationParameters, DataTemplate calculatedTemplate)> RetrieveDataAndTemplateAsync(string taskName, string methodName,
            object[] calculationParameters, ParameterList templateParameters)
        {
            if (taskName == null)
                throw new System.ArgumentNullException("taskName");
            if (methodName == null)
                throw new System.ArgumentNullException("methodName");
            if (calculationParameters == null)
                throw new System.ArgumentNullException("calculationParameters");
            return await m_helper.RetrieveDataAndTemplateAsync(taskName, methodName, calculationParameters,
                templateParameters).ConfigureAwait(false);
        }
        #endregion
        #region FormManager Methods
        /// <summary>
        /// Returns a new, populated data set for the specified data template.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="parameters">The form parameters.</param>
        /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
        /// <returns>A new, populated data set.</returns>
        internal override DataSet NewData(DataTemplate template, ParameterList parameters, bool direct)
        {
            if (template == null)
                throw new System.ArgumentNullException("template");
            return m_helper.NewData(template, parameters, direct);
        }

        /// <summary>
        /// Returns a task resulting in a new, populated data set for the specified data template.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="parameters">The form parameters.</param>
        /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
        /// <returns>A task resulting in a new, populated data set.</returns>
        internal override async Task<DataSet> NewDataAsync(DataTemplate template, ParameterList parameters, bool direct)
        {
            if (template == null)
                throw new System.ArgumentNullException("template");
            return await m_helper.NewDataAsync(template, parameters, direct).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates a new record in the database.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="data">The data set that contains the data elements used to create the new record in the database.</param>
        /// <param name="parameters">The form parameters.</param>
        /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
        /// <returns>The result.</returns>
        /// <exception cref="ArgumentNullException">
        /// The template or data is null.
        /// </exception>
        /// <exception cref="ArgumentException">The data set has errors.</exception>
        internal override Id AddData(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
        {
            if (template == null)
                throw new System.ArgumentNullException("template");
            if (data == null)
                throw new System.ArgumentNullException("data");
            if (data.HasErrors)
                throw new System.ArgumentException(global::Pivotal.Core.CoreResource.DataSetHasErrors, "data");
            return m_helper.AddData(template, data, parameters, direct);
        }

        /// <summary>
        /// Creates a new record in the database asynchronously.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="data">The data set that contains the data elements used to create the new record in the database.</param>
        /// <param name="parameters">The form parameters.</param>
        /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
        /// <returns>A task resulting in the result.</returns>
        /// <exception cref="ArgumentNullException">
        /// The template or data is null.
        /// </exception>
        /// <exception cref="ArgumentException">The data set has errors.</exception>
        internal override async Task<Id> AddDataAsync(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
        {
            if (template == null)
                throw new System.ArgumentNullException("template");
            if (data == null)
                throw new System.ArgumentNullException("data");

            if (data.HasErrors)
                throw new System.ArgumentException(global::Pivotal.Core.CoreResource.DataSetHasErrors, "data");


            return await m_helper.AddDataAsync(template, data, parameters, direct).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns a new, populated data set for adding a new secondary to the specified parent table.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="secondaryName">The name of the data section designated as the secondary table.</param>
        /// <param name="table">The empty secondary data table.</param>
        /// <param name="parameters">The form parameters.</param>
        /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
        /// <exception cref="ArgumentNullException">
        /// The template, <paramref name="secondaryName"/> or table is null.
        /// </exception>
        internal override void NewSecondaryData(DataTemplate template, string secondaryName, DataTable table,
            ParameterList parameters, bool direct)
        {
            if (template == null)
                throw new System.ArgumentNullException("template");
            if (String.IsNullOrEmpty(secondaryName))
                throw new System.ArgumentNullException("secondaryName");
            if (table == null)
                throw new System.ArgumentNullException("table");
            m_helper.NewSecondaryData(template, secondaryName, table, parameters, direct);
        }

        /// <summary>
        /// Asynchronously returns a new, populated data set for adding a new secondary to the specified parent table.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="secondaryName">The name of the data section designated as the secondary table.</param>
        /// <param name="table">The empty secondary data table.</param>
        /// <param name="parameters">The form parameters.</param>
        /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
        /// <exception cref="ArgumentNullException">
        /// The template, <paramref name="secondaryName"/> or table is null.
        /// </exception>
        internal override async Task NewSecondaryDataAsync(DataTemplate template, string secondaryName, DataTable table,
            ParameterList parameters, bool direct)
        {
            if (template == null)
                throw new System.ArgumentNullException("template");
            if (String.IsNullOrEmpty(secondaryName))
                throw new System.ArgumentNullException("secondaryName");
            if (table == null)
                throw new System.ArgumentNullException("table");
            await m_helper.NewSecondaryDataAsync(template, secondaryName, table, parameters, direct).ConfigureAwait(false);
        }

        /// <summary>
        /// Retrieves the data set for the specified template and row identifier.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="rowId">The row identifier.</param>
        /// <param name="parameters">The form parameters.</param>
        /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
        /// <returns>The resulting data set.</returns>
        /// <exception cref="ArgumentNullException">
        /// The template or rowId is null.
        /// </exception>
        internal override DataSet LoadData(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
        {
            if (template == null)
                throw new System.ArgumentNullException("template");
            if (rowId == null)
                throw new System.ArgumentNullException("rowId");
            return m_helper.LoadData(template, rowId, parameters, direct);
        }

        /// <summary>
        /// Retrieves the data set for the specified template and row identifier asynchronously.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="rowId">The row identifier.</param>
        /// <param name="parameters">The form parameters.</param>
        /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
        /// <returns>A task resulting in the data set.</returns>
        /// <exception cref="ArgumentNullException">
        /// The template or rowId is null.
        /// </exception>
        internal override async Task<DataSet> LoadDataAsync(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
        {
            if (template == null)
                throw new System.ArgumentNullException("template");
            if (rowId == null)
                throw new System.ArgumentNullException("rowId");
            return await m_helper.LoadDataAsync(template, rowId, parameters, direct).ConfigureAwait(false);
        }

        /// <summary>
        /// Saves the changed data elements in the specified data set.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="data">The data set that contains changed data elements to save to the database.</param>
        /// <param name="parameters">The form parameters.</param>
        /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
        /// <exception cref="ArgumentNullException">
        /// The template or data is null.
        /// </exception>
        /// <exception cref="ArgumentException">The dataset has errors.</exception>
        internal override void SaveData(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
        {
            if (template == null)
                throw new System.ArgumentNullException("template");
            if (data == null)
                throw new System.ArgumentNullException("data");
            if (data.HasErrors)
                throw new System.ArgumentException(global::Pivotal.Core.CoreResource.DataSetHasErrors, "data");
            m_helper.SaveData(template, data, parameters, direct);
        }

        /// <summary>
        /// Saves the changed data elements in the specified data set asynchronously.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="data">The data set that contains changed data elements to save to the database.</param>
        /// <param name="parameters">The form parameters.</param>
        /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
        /// <returns>A task for asynchronous processing.</returns>
        /// <exception cref="ArgumentNullException">
        /// The template or data is null.
        /// </exception>
        /// <exception cref="ArgumentException">The dataset has errors.</exception>
        internal override async Task SaveDataAsync(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
        {
            if (template == null)
                throw new System.ArgumentNullException("template");
            if (data == null)
                throw new System.ArgumentNullException("data");
            if (data.HasErrors)
                throw new System.ArgumentException(global::Pivotal.Core.CoreResource.DataSetHasErrors, "data");
            await m_helper.SaveDataAsync(template, data, parameters, direct).ConfigureAwait(false);
        }

        /// <summary>
        /// Deletes the row from the database for the specified template and row identifier.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="rowId">The row to delete.</param>
        /// <param name="parameters">The form parameters.</param>
        /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
        /// <exception cref="ArgumentNullException">
        /// The template or rowId is null.
        /// </exception>
        internal override void DeleteData(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
        {
            if (template == null)
                throw new System.ArgumentNullException("template");
            if (rowId == null)
                throw new System.ArgumentNullException("rowId");
            m_helper.DeleteData(template, rowId, parameters, direct);
        }

        /// <summary>
        /// Deletes the row from the database for the specified template and row identifier asynchronously.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="rowId">The row to delete.</param>
        /// <param name="parameters">The form parameters.</param>
        /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
        /// <returns>A task for asynchronous processing.</returns>
        /// <exception cref="ArgumentNullException">
        /// The template or rowId is null.
        /// </exception>
        internal override async Task DeleteDataAsync(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
        {
            if (template == null)
                throw new System.ArgumentNullException("template");
            if (rowId == null)
                throw new System.ArgumentNullException("rowId");
            await m_helper.DeleteDataAsync(template, rowId, parameters, direct).ConfigureAwait(false);
        }
        #endregion FormManager Methods
        #region FormManagerExternal Methods
        /// <summary>
        /// Retrieves the binary us using the specified parameters.
        /// </summary>
        /// <param name="searchResultsList">The search results list.</param>
        /// <param name="column">The column.</param>
        /// <param name="rowId">The row identifier.</param>
        /// <returns>The binary large object (BLOB).</returns>
        /// <exception cref="ArgumentNullException">
        /// The searchResultsList, column or rowId is null.
        /// </exception>
        internal override byte[] LoadAttachmentHelper(SearchResultsList searchResultsList, SearchColumn column, Id rowId)
        {
            if (searchResultsList == null)
                throw new System.ArgumentNullException("searchResultsList");
            if (column == null)
                throw new System.ArgumentNullException("column");
            if (rowId == null)
                throw new System.ArgumentNullException("rowId");
            return m_helper.LoadAttachmentHelper(searchResultsList, column, rowId);
        }

        /// <summary>
        /// Retrieves the binary us using the specified parameters asynchronously.
        /// </summary>
        /// <param name="searchResultsList">The search results list.</param>
        /// <param name="column">The column.</param>
        /// <param name="rowId">The row identifier.</param>
        /// <returns>A task resulting in the binary large object (BLOB).</returns>
        /// <exception cref="ArgumentNullException">
        /// The searchResultsList, column or rowId is null.
        /// </exception>
        internal override async Task<byte[]> LoadAttachmentHelperAsync(SearchResultsList searchResultsList, SearchColumn column, Id rowId)
        {
            if (searchResultsList == null)
                throw new System.ArgumentNullException("searchResultsList");
            if (column == null)
                throw new System.ArgumentNullException("column");
            if (rowId == null)
                throw new System.ArgumentNullException("rowId");
            return await m_helper.LoadAttachmentHelperAsync(searchResultsList, column, rowId).ConfigureAwait(false);
        }

        /// <summary>
        /// Retrieves the binary large to byte array based on the form and column specified.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="column">The column.</param>
        /// <param name="row">The row.</param>
        internal override void LoadAttachmentHelper(DataTemplate template, DataSectionColumn column, DataRow row)
        {
            if (template == null)
                throw new System.ArgumentNullException("template");
            if (column == null)
                throw new System.ArgumentNullException("column");
            if (row == null)
                throw new System.ArgumentNullException("row");
            m_helper.LoadAttachmentHelper(template, column, row);
        }

        /// <summary>
        /// Asynchronously retrieves the binary large to byte array based on the form and column specified.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="column">The column.</param>
        /// <param name="row">The row.</param>
        internal override async Task LoadAttachmentHelperAsync(DataTemplate template, DataSectionColumn column, DataRow row)
        {
            if (template == null)
                throw new System.ArgumentNullException("template");
            if (column == null)
                throw new System.ArgumentNullException("column");
            if (row == null)
                throw new System.ArgumentNullException("row");
            await m_helper.LoadAttachmentHelperAsync(template, column, row).ConfigureAwait(false);
        }

        /// <summary>
        /// Deserializes an exception from a byte array.
        /// </summary>
        /// <param name="exception">The exception byte array.</param>
        /// <returns>The exception instance</returns>
        private static Exception DeserializeException(byte[] exception)
        {
            using (MemoryStream stream = new MemoryStream(exception))
            {
                BinaryFormatter formatter = new BinaryFormatter { Binder = SafeSerializationBinder.Instance };
                return (Exception)formatter.Deserialize(stream);
            }
        }
        #endregion FormManagerExternal Methods
        #endregion
        #region Construction
        /// <summary>
        /// Prevents a default instance of the <see cref="ClientDataService"/> class from being created.
        /// </summary>
        ClientDataService()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientDataService"/> class.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="profilerService">The profiler service.</param>
        ClientDataService(SystemClient client, ProfilerService profilerService)
            : base(profilerService)
        {
            m_helper = new SystemHelper(client);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientDataService"/> class.
        /// </summary>
        /// <param name="userProfile">The user profile.</param>
        /// <param name="profilerService">The profiler service.</param>
        ClientDataService(UserProfile userProfile, ProfilerService profilerService)
            : base(profilerService)
        {
            m_helper = new ProxyHelper(userProfile);
        }

        /// <summary>
        /// Creates the specified user profile.
        /// </summary>
        /// <param name="client">The client.</param>
        /// <returns>Either a new <see cref="ClientDataService"/> or <code>null</code>
        /// if the specified user profile is <code>null</code>.</returns>
        internal static ClientDataService Create(SystemClient client)
        {
            if (client == null)
                return null;
            return new ClientDataService(client, client.ProfilerService);
        }

        /// <summary>
        /// Creates the specified user profile.
        /// </summary>
        /// <param name="userProfile">The user profile.</param>
        /// <returns>Either a new <see cref="ClientDataService"/> or <code>null</code>
        /// if the specified user profile is <code>null</code>.</returns>
        internal static ClientDataService Create(UserProfile userProfile)
        {
            if (userProfile == null)
                return null;
            return new ClientDataService(userProfile, userProfile.ProfilerService);
        }
        #endregion
        #region Interface Definitions
        /// <summary>
        /// The <see cref="IHelper"/> interface encapsulates client data APIs for working with both the
        /// SystemProxy and proxy data layer implementations.
        /// </summary>
        interface IHelper
        {
            /// <summary>
            /// Loads the table's descriptors using the specified request.
            /// </summary>
            /// <param name="request">The request settings used to retrieve the descriptors.</param>
            /// <returns>A collection of descriptors for the specified table.</returns>
            DescriptorDictionary LoadDescriptors(DescriptorRequest request);

            /// <summary>
            /// Loads the data for the specified search criteria.
            /// </summary>
            /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
            /// <param name="notificationRequest">An optional notification request.</param>
            /// <returns>The data table containing the data.</returns>
            DataTable LoadData(SearchCriteria searchCriteria, NotificationRequest notificationRequest);

            /// <summary>
            /// Loads the data for the specified search criteria asynchronously.
            /// </summary>
            /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
            /// <param name="notificationRequest">An optional notification request.</param>
            /// <returns>A task resulting in the data table containing the data.</returns>
            Task<DataTable> LoadDataAsync(SearchCriteria searchCriteria, NotificationRequest notificationRequest);

            /// <summary>
            /// Loads the unsaved mail merge data using the specified mail merge and filter type.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="filterType">The type of filter used to limit the mail merge data.</param>
            /// <param name="id">The id used to filter the mail merge data.</param>
            /// <param name="parameters">The optional mail merge parameters.</param>
            /// <returns>The filtered mail merge data in a data table.</returns>
            DataTable LoadUnsavedMailMergeData(UserMailMerge mailMerge, MailMergeFilterType filterType, Id id, object[] parameters);

            /// <summary>
            /// Loads the unsaved mail merge asynchronously using the specified mail merge and filter type.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="filterType">The type of filter used to limit the mail merge data.</param>
            /// <param name="id">The id used to filter the mail merge data.</param>
            /// <param name="parameters">The optional mail merge parameters.</param>
            /// <returns>A task resulting in the filtered mail merge data in a data table.</returns>
            Task<DataTable> LoadUnsavedMailMergeDataAsync(UserMailMerge mailMerge, MailMergeFilterType filterType, Id id, object[] parameters);

            /// <summary>
            /// Loads the unsaved mail merge data using the <paramref name="mailMerge"/> and specified search criteria.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
            /// <returns>The search-filtered mail merge data in a data table.</returns>
            DataTable LoadUnsavedMailMergeData(UserMailMerge mailMerge, SearchCriteria searchCriteria);

            /// <summary>
            /// Loads the unsaved mail merge asynchronously using the <paramref name="mailMerge"/> and specified search criteria.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
            /// <returns>A task resulting in the search-filtered mail merge data in a data table.</returns>
            Task<DataTable> LoadUnsavedMailMergeDataAsync(UserMailMerge mailMerge, SearchCriteria searchCriteria);

            /// <summary>
            /// Loads the filtered mail merge data using the <paramref name="mailMerge"/>.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="filterType">The type of filter used to limit the mail merge data.</param>
            /// <param name="id">The id used to filter the mail merge data.</param>
            /// <param name="parameters">The optional mail merge parameters</param>
            /// <returns>The filtered mail merge data in a data table.</returns>
            DataTable LoadMailMergeData(MailMerge mailMerge, MailMergeFilterType filterType, Id id, object[] parameters);

            /// <summary>
            /// Loads the filtered mail merge data asynchronously using the <paramref name="mailMerge"/>.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="filterType">The type of filter used to limit the mail merge data.</param>
            /// <param name="id">The id used to filter the mail merge data.</param>
            /// <param name="parameters">The optional mail merge parameters</param>
            /// <returns>A task resulting in the filtered mail merge data in a data table.</returns>
            Task<DataTable> LoadMailMergeDataAsync(MailMerge mailMerge, MailMergeFilterType filterType, Id id, object[] parameters);

            /// <summary>
            /// Loads the search filtered mail merge data using the <paramref name="mailMerge"/> and specified search criteria.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
            /// <returns>The search-filtered mail merge data in a data table.</returns>
            DataTable LoadMailMergeData(MailMerge mailMerge, SearchCriteria searchCriteria);

            /// <summary>
            /// Loads the search filtered mail merge data asynchronously using the <paramref name="mailMerge"/> and specified search criteria.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
            /// <returns>A task resulting in the search-filtered mail merge data in a data table.</returns>
            Task<DataTable> LoadMailMergeDataAsync(MailMerge mailMerge, SearchCriteria searchCriteria);

            /// <summary>
            /// Loads the search results for the specified search criteria.
            /// </summary>
            /// <param name="searchCriteria">The search criteria.</param>
            /// <param name="matchingRows">If non-null, signals a count of the matching rows should be returned.</param>
            /// <returns>A data table containing the search results.</returns>
            DataTable LoadDataRequest(SearchCriteria searchCriteria, ref int? matchingRows);

            /// <summary>
            /// Loads the search results asynchronously for the specified search criteria.
            /// </summary>
            /// <param name="searchCriteria">The search criteria.</param>
            /// <param name="includeMatchingRowsCount">When true, includes a query for the number of matching rows.</param>
            /// <returns>A task resulting in the search results and the number of matching rows, if requested.</returns>
            Task<(DataTable Data, int? MatchingRows)> LoadDataRequestAsync(SearchCriteria searchCriteria, bool includeMatchingRowsCount);

            /// <summary>
            /// Retrieves the data and template.
            /// </summary>
            /// <param name="taskName">The name of the task containing the calculation.</param>
            /// <param name="methodName">The name of the method used to calculate the template and populate the data set.</param>
            /// <param name="calculationParameters">Input and output calculation parameters. On input, these parameters are used by the task's
            /// optional query and calculation methods. On output, the values may be updated by the task's calculation method.</param>
            /// <param name="templateParameters">Input parameters used when the task's optional calculation method is a <see cref="LookupCalculation"/>
            /// or an <see cref="LookupQueryCalculation"/> to calculate a dynamic <see cref="DataTemplate"/> based
            /// on the optional data template parameters.</param>
            /// <param name="calculatedTemplate">When the method returns, contains the calculated data template.</param>
            /// <returns>The calculated data set.</returns>
            DataSet RetrieveDataAndTemplate(string taskName, string methodName, ref object[] calculationParameters,
                ParameterList templateParameters, out DataTemplate calculatedTemplate);

            /// <summary>
            /// Retrieves the data and template asynchronously.
            /// </summary>
            /// <param name="taskName">The name of the task containing the calculation.</param>
            /// <param name="methodName">The name of the method used to calculate the template and populate the data set.</param>
            /// <param name="calculationParameters">Input and output calculation parameters. On input, these parameters are used by the task's
            /// optional query and calculation methods. On output, the values may be updated by the task's calculation method.</param>
            /// <param name="templateParameters">Input parameters used when the task's optional calculation method is a <see cref="LookupCalculation"/>
            /// or an <see cref="LookupQueryCalculation"/> to calculate a dynamic <see cref="DataTemplate"/> based
            /// on the optional data template parameters.</param>
            /// <returns>A task resulting in the calculated data set.</returns>
            Task<(DataSet Data, object[] UpdatedCalculationParameters, DataTemplate CalculatedTemplate)> RetrieveDataAndTemplateAsync(string taskName, string methodName, object[] calculationParameters,
                ParameterList templateParameters);

            /// <summary>
            /// Returns a new, populated data set for the specified data template.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>A new, populated data set.</returns>
            DataSet NewData(DataTemplate template, ParameterList parameters, bool direct);

            /// <summary>
            /// Returns a task with a new, populated data set for the specified data template.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>A task resulting in a new, populated data set.</returns>
            Task<DataSet> NewDataAsync(DataTemplate template, ParameterList parameters, bool direct);

            /// <summary>
            /// Creates a new record in the database.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="data">The data set that contains the data elements used to create the new record in the database.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>The result.</returns>
            Id AddData(DataTemplate template, DataSet data, ParameterList parameters, bool direct);

            /// <summary>
            /// Creates a new record in the database.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="data">The data set that contains the data elements used to create the new record in the database.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>A task resulting in the result.</returns>
            Task<Id> AddDataAsync(DataTemplate template, DataSet data, ParameterList parameters, bool direct);

            /// <summary>
            /// Returns a new, populated data set for adding a new secondary to the specified parent table.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="secondaryName">The name of the data section designated as the secondary table.</param>
            /// <param name="table">The empty secondary data table.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            void NewSecondaryData(DataTemplate template, string secondaryName, DataTable table, ParameterList parameters,
                bool direct);

            /// <summary>
            /// Returns a task with a new, populated data set for adding a new secondary to the specified parent table.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="secondaryName">The name of the data section designated as the secondary table.</param>
            /// <param name="table">The empty secondary data table.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            Task NewSecondaryDataAsync(DataTemplate template, string secondaryName, DataTable table, ParameterList parameters,
                bool direct);

            /// <summary>
            /// Retrieves the data set for the specified template and row identifier.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="rowId">The row identifier.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>The resulting data set.</returns>
            DataSet LoadData(DataTemplate template, Id rowId, ParameterList parameters, bool direct);
            /// <summary>
            /// Retrieves the data set for the specified template and row identifier.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="rowId">The row identifier.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>The resulting data set.</returns>
            Task<DataSet> LoadDataAsync(DataTemplate template, Id rowId, ParameterList parameters, bool direct);

            /// <summary>
            /// Saves the changed data elements in the specified data set.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="data">The data set that contains changed data elements to save to the database.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            void SaveData(DataTemplate template, DataSet data, ParameterList parameters, bool direct);
            /// <summary>
            /// Saves the changed data elements in the specified data set asynchronously.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="data">The data set that contains changed data elements to save to the database.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>A task for asynchronous processing.</returns>
            Task SaveDataAsync(DataTemplate template, DataSet data, ParameterList parameters, bool direct);

            /// <summary>
            /// Deletes the specified row.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="rowId">The row to delete.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            void DeleteData(DataTemplate template, Id rowId, ParameterList parameters, bool direct);
            /// <summary>
            /// Deletes the specified row asynchronously.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="rowId">The row to delete.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>A task for asynchronous processing.</returns>
            Task DeleteDataAsync(DataTemplate template, Id rowId, ParameterList parameters, bool direct);

            /// <summary>
            /// Retrieves the binary large object (BLOB) using the specified parameters.
            /// </summary>
            /// <param name="searchResultsList">The search results list.</param>
            /// <param name="column">The column.</param>
            /// <param name="rowId">The row identifier.</param>
            /// <returns>The BLOB.</returns>
            byte[] LoadAttachmentHelper(SearchResultsList searchResultsList, SearchColumn column, Id rowId);
            /// <summary>
            /// Retrieves the binary large to byte array based on the form and column specified.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="column">The column.</param>
            /// <param name="row">The row.</param>
            void LoadAttachmentHelper(DataTemplate template, DataSectionColumn column, DataRow row);
            /// <summary>
            /// Retrieves the binary large object (BLOB) using the specified parameters asynchronously.
            /// </summary>
            /// <param name="searchResultsList">The search results list.</param>
            /// <param name="column">The column.</param>
            /// <param name="rowId">The row identifier.</param>
            /// <returns>A task resulting in the BLOB.</returns>
            Task<byte[]> LoadAttachmentHelperAsync(SearchResultsList searchResultsList, SearchColumn column, Id rowId);

            /// <summary>
            /// Retrieves the binary large to byte array based on the form and column specified asynchronously.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="column">The column.</param>
            /// <param name="row">The row.</param>
            Task LoadAttachmentHelperAsync(DataTemplate template, DataSectionColumn column, DataRow row);
        }
        #endregion
        #region SystemHelper Class
        /// <summary>
        /// The <see cref="SystemHelper"/> uses the SystemProxy Business Object Interop Layer (BOIL) to
        /// provide all client data services. This class is used in the classic application and nShell
        /// only as the proxy service is now prefered.
        /// </summary>
        private partial class SystemHelper : IHelper
        {
            #region Construction
            /// <summary>
            /// Initializes a new instance of the <see cref="SystemHelper"/> class.
            /// </summary>
            /// <param name="client">The client.</param>
            internal SystemHelper(SystemClient client)
            {
                m_client = client;
            }
            #endregion

            #region Interface Methods
            #region DataService Methods
            #region LoadDescriptors
            /// <summary>
            /// Loads the table's descriptors using the specified request.
            /// </summary>
            /// <param name="request">The request settings used to retrieve the descriptors.</param>
            /// <returns>A collection of descriptors for the specified table.</returns>
            public DescriptorDictionary LoadDescriptors(DescriptorRequest request)
            {
                global::Pivotal.Interop.Com.SortDirectionEnum irSortDirection =
                    (request.SortDirection == SortDirection.Ascending) ? SortDirectionEnum.SortDirectionAscending : SortDirectionEnum.SortDirectionDescending;
                bool retrievalDirectionSucceeding =
                    (request.RetrievalDirection == RetrievalDirection.Succeeding);
                object irPriorId = (request.StartId == null) ? null : request.StartId.ToByteArray();
                string startPrefix = (String.IsNullOrEmpty(request.StartPrefix)) ? null : request.StartPrefix;
                object searchId = (request.SearchId == null) ? null : request.SearchId.ToByteArray();

                object[] searchParameterValues = request.SearchParameterValues.ToArray();
                Id.ConvertIdsToByteArrays(ref searchParameterValues);

                try
                {
                    IRItems items = ((IPrivate_SysClnt)m_client.IRSysClnt).private_LoadDescriptors(
                        request.Table.Id.ToByteArray(),
                            irPriorId, startPrefix, request.MaxCount,
                            irSortDirection, retrievalDirectionSucceeding, searchId, searchParameterValues);
                    DescriptorDictionary descriptors = new DescriptorDictionary(items.Count);
                    foreach (IRItem rItem in items)
                        descriptors.Add(Id.Create(rItem.ItemId), rItem.ItemName);
                    return descriptors;
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
            }
            #endregion
            #endregion
            #region SearchResultsList Methods
            #region LoadData
            /// <summary>
            /// Loads the data for the specified search criteria.
            /// </summary>
            /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
            /// <param name="notificationRequest">An optional notification request.</param>
            /// <returns>The data table containing the data.</returns>
            public DataTable LoadData(SearchCriteria searchCriteria, NotificationRequest notificationRequest)
            {
                try
                {
                    IPrivate_SearchCriteria privateCriteria = (IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria;
                    searchCriteria.DumpToUnmanaged();
                    if (!privateCriteria.private_IsActive)
                        throw new System.ArgumentException(global::Pivotal.Core.CoreResource.SearchCriteriaNotActive, "searchCriteria");
                    string queueId;
                    Recordset recordset = privateCriteria.LoadSearchResults2(out queueId);
                    privateCriteria.set_Condition(privateCriteria.ListView.BaseSRL.Table.PrimaryKeyField.FieldId, global::Pivotal.Interop.Com.ConditionOperator.equal, null);
                    AsyncOperation asyncOperation = AsyncOperationManager.CreateOperation(notificationRequest);
                    notificationRequest.Initialize(searchCriteria, queueId, asyncOperation);
                    new Thread(NotificationWorkerThread) { IsBackground = true }.Start(notificationRequest);
                    IRTable table = privateCriteria.ListView.BaseSRL.Table;
                    return new CoreDataTable(recordset, table.TableName, table.PrimaryKeyField.FieldName);
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
            }

            /// <summary>
            /// Worker thread that retrieves and immediately closes the HTTP response.
            /// </summary>
            /// <param name="state">The state object.</param>
            private void NotificationWorkerThread(object state)
            {
                NotificationRequest notificationRequest = (NotificationRequest)state;
                try
                {
                    string getQueueMessageUrl = String.Format(CultureInfo.InvariantCulture,
                        "{0}/ePower/RNoteSE/RNoteSE.dll?{1}&60",
                        m_client.ServerUrl.GetLeftPart(UriPartial.Authority),
                        notificationRequest.QueueId);
                    while (!notificationRequest.IsCancelled)
                    {
                        HttpWebRequest getQueueMessageRequest = (HttpWebRequest)WebRequest.Create(new Uri(getQueueMessageUrl));
                        getQueueMessageRequest.UserAgent = String.Format(CultureInfo.InvariantCulture,
                            "Pivotal System Proxy (PID {0})", System.Diagnostics.Process.GetCurrentProcess().Id);
                        if (getQueueMessageRequest.Proxy != null)
                            getQueueMessageRequest.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        getQueueMessageRequest.Timeout = 200000; // 200 seconds
                        getQueueMessageRequest.ServicePoint.UseNagleAlgorithm = false;
                        HttpWebResponse getQueueMessageResponse = (HttpWebResponse)getQueueMessageRequest.GetResponse();
                        using (getQueueMessageResponse)
                        {
                            using (Stream stream = getQueueMessageResponse.GetResponseStream())
                            {
                                if (!notificationRequest.IsCancelled)
                                {
                                    XmlDocument xmlDocument = new XmlDocument();
                                    xmlDocument.Load(stream);
                                    notificationRequest.AsyncOperation.Post(ProcessNotification, new NotificationInfo(notificationRequest, xmlDocument));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    notificationRequest.Cancel();
                    NotificationEventArgs e = new NotificationEventArgs(ex);
                    notificationRequest.OnNotificationEventHandler(notificationRequest, e);
                }
            }

            /// <summary>
            /// Callback delegate for processing the XmlDocument on the original thread.
            /// </summary>
            /// <param name="state">The state object.</param>
            private void ProcessNotification(object state)
            {
                NotificationInfo notificationInfo = (NotificationInfo)state;
                NotificationRequest notificationRequest = notificationInfo.NotificationRequest;
                XmlDocument xmlDocument = notificationInfo.XmlDocument;
                try
                {
                    IPrivate_SearchCriteria searchCriteria =
                        (IPrivate_SearchCriteria)notificationRequest.SearchCriteria.IRSearchCriteria;
                    string operation = xmlDocument.FirstChild.Name;
                    switch (operation)
                    {
                        case "noteAdd":
                        {
                            string primaryKey = xmlDocument.FirstChild.ChildNodes[1].InnerText;
                            searchCriteria.Conditions[searchCriteria.Conditions.Count - 1].Value =
                                Id.Create(primaryKey).ToByteArray();
                            int? rows = null;
                            using (DataTable data = LoadDataRequest(notificationRequest.SearchCriteria, ref rows))
                            {
                                if (data.Rows.Count > 0)
                                {
                                    NotificationEventArgs e = new NotificationEventArgs(data, null, null);
                                    notificationRequest.OnNotificationEventHandler(notificationRequest, e);
                                }
                            }
                            break;
                        }
                        case "noteUpdate":
                        {
                            string primaryKey = xmlDocument.FirstChild.ChildNodes[1].InnerText;
                            searchCriteria.Conditions[searchCriteria.Conditions.Count - 1].Value =
                                Id.Create(primaryKey).ToByteArray();
                            int? rows = null;
                            using (DataTable data = LoadDataRequest(notificationRequest.SearchCriteria, ref rows))
                            {
                                if (data.Rows.Count > 0)
                                {
                                    NotificationEventArgs e = new NotificationEventArgs(null, data, null);
                                    notificationRequest.OnNotificationEventHandler(notificationRequest, e);
                                }
                            }
                            break;
                        }
                        case "noteDelete":
                        {
                            string primaryKey = xmlDocument.FirstChild.ChildNodes[1].InnerText;
                            List<Id> list = new List<Id>(
                                new Id[] { Id.Create(primaryKey) });
                            ReadOnlyCollection<Id> deletedRowIds = new ReadOnlyCollection<Id>(list);
                            NotificationEventArgs e = new NotificationEventArgs(null, null, deletedRowIds);
                            notificationRequest.OnNotificationEventHandler(notificationRequest, e);
                            break;
                        }
                        case "noteError":
                            notificationRequest.Cancel();
                            break;
                    }
                }
                catch (COMException ex)
                {
                    notificationRequest.Cancel();
                    NotificationEventArgs e = new NotificationEventArgs(COMExceptionConverter.Convert(ex));
                    notificationRequest.OnNotificationEventHandler(notificationRequest, e);
                }
                catch (Exception ex)
                {
                    notificationRequest.Cancel();
                    NotificationEventArgs e = new NotificationEventArgs(ex);
                    notificationRequest.OnNotificationEventHandler(notificationRequest, e);
                }
            }
            #endregion
            #endregion
            #region MailMerge Methods
            /// <summary>
            /// Loads the unsaved mail merge data using the specified mail merge and filter type.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="filterType">The type of filter used to limit the mail merge data.</param>
            /// <param name="id">The id used to filter the mail merge data.</param>
            /// <param name="parameters">The optional mail merge parameters.</param>
            /// <returns>The filtered mail merge data in a data table.</returns>
            public DataTable LoadUnsavedMailMergeData(UserMailMerge mailMerge, MailMergeFilterType filterType, Id id, object[] parameters)
            {
                global::Pivotal.Interop.Com.IRLEFields irDescriptorColumns;
                global::Pivotal.Interop.Com.IRLEFields irKeyColumns;
                global::DordeLix.Pivotal.Engine.Types.Database.Table table = mailMerge.Table;
                DataTable data;
                try
                {
                    IPrivate_SysClnt sysClnt = (IPrivate_SysClnt)m_client.IRSysClnt;
                    byte[] mergeDef = mailMerge.GetMailMergeDefinition();
                    global::DordeLix.Pivotal.Engine.Types.MailMerges.MailMergeJoinType joinType = mailMerge.JoinType;
                    byte[] tableId = table.Id.ToByteArray();
                    byte[] filterId = (mailMerge.FilterId == null) ? null : mailMerge.FilterId.ToByteArray();
                    global::DordeLix.Pivotal.Engine.Types.MailMerges.MailMergeFilterType filter = filterType;
                    byte[] rowId = (id == null) ? null : id.ToByteArray();
                    Recordset recordset = sysClnt.private_BuildLERecordset3(
                        mergeDef, (int)joinType, tableId, filterId, null, filter, rowId, parameters,
                        out irDescriptorColumns, out irKeyColumns);
                    mailMerge.DescriptorColumns =
                        global::DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMergeColumnCollection.Create(irDescriptorColumns);
                    mailMerge.KeyColumns =
                        global::DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMergeColumnCollection.Create(irKeyColumns);
                    data = new CoreDataTable(recordset, table.Name, null);
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
                return data;
            }

            /// <summary>
            /// Loads the unsaved mail merge data using the <paramref name="mailMerge"/> and specified search criteria.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
            /// <returns>The search-filtered mail merge data in a data table.</returns>
            public DataTable LoadUnsavedMailMergeData(UserMailMerge mailMerge, SearchCriteria searchCriteria)
            {
                global::Pivotal.Interop.Com.IRLEFields irDescriptorColumns;
                global::Pivotal.Interop.Com.IRLEFields irKeyColumns;
                global::DordeLix.Pivotal.Engine.Types.Database.Table table = mailMerge.Table;
                try
                {
                    searchCriteria.DumpToUnmanaged();
                    IPrivate_SysClnt sysClnt = (IPrivate_SysClnt)m_client.IRSysClnt;
                    Recordset recordset = sysClnt.private_BuildLERecordset3(
                        mailMerge.GetMailMergeDefinition(), (int)mailMerge.JoinType, table.Id.ToByteArray(),
                        mailMerge.FilterId == null ? null : mailMerge.FilterId.ToByteArray(),
                        (IRSearchCriteria4)searchCriteria.IRSearchCriteria, LEFilterType.filterByNone, null, null,
                        out irDescriptorColumns, out irKeyColumns);
                    mailMerge.DescriptorColumns =
                        global::DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMergeColumnCollection.Create(irDescriptorColumns);
                    mailMerge.KeyColumns =
                        global::DordeLix.Pivotal.Engine.Types.MailMerges.SystemMailMergeColumnCollection.Create(irKeyColumns);
                    return new CoreDataTable(recordset, table.Name, null);
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
            }

            /// <summary>
            /// Loads the filtered mail merge data using the <paramref name="mailMerge"/>.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="filterType">The type of filter used to limit the mail merge data.</param>
            /// <param name="id">The id used to filter the mail merge data.</param>
            /// <param name="parameters">The optional mail merge parameters</param>
            /// <returns>The filtered mail merge data in a data table.</returns>
            public DataTable LoadMailMergeData(MailMerge mailMerge, MailMergeFilterType filterType, Id id, object[] parameters)
            {
                try
                {
                    IRLetterExpress letterExpress = mailMerge.IRLetterExpress;
                    global::DordeLix.Pivotal.Engine.Types.Database.Table table = mailMerge.Table;
                    object irParameterValues = ((parameters != null) ? parameters : Type.Missing);
                    global::DordeLix.Pivotal.Engine.Types.MailMerges.MailMergeFilterType filter = filterType;
                    byte[] rowId = (id == null) ? null : id.ToByteArray();
                    Recordset recordset = letterExpress.BuildRecordset((LEFilterType)filter, rowId, irParameterValues);
                    return new CoreDataTable(recordset, table.Name, null);
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
            }

            /// <summary>
            /// Loads the search filtered mail merge data using the <paramref name="mailMerge"/> and specified search criteria.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
            /// <returns>The search-filtered mail merge data in a data table.</returns>
            public DataTable LoadMailMergeData(MailMerge mailMerge, SearchCriteria searchCriteria)
            {
                try
                {
                    searchCriteria.DumpToUnmanaged();
                    IRLetterExpress letterExpress = mailMerge.IRLetterExpress;
                    global::DordeLix.Pivotal.Engine.Types.Database.Table table = mailMerge.Table;
                    Recordset recordset =
                        ((IPrivate_LetterExpress)letterExpress).BuildRecordset2((IRSearchCriteria4)searchCriteria.IRSearchCriteria);
                    return new CoreDataTable(recordset, table.Name, null);
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
            }
            #endregion MailMerge Methods
            #region SearchCriteria Methods
            /// <summary>
            /// Loads the search results for the specified search criteria.
            /// </summary>
            /// <param name="searchCriteria">The search criteria.</param>
            /// <param name="matchingRows">When not <code>null</code>, signals a count of the matching rows should be returned.</param>
            /// <returns>A data table containing the search results.</returns>
            public DataTable LoadDataRequest(SearchCriteria searchCriteria, ref int? matchingRows)
            {
                try
                {
                    searchCriteria.DumpToUnmanaged();
                    searchCriteria.CountOfMatchingRecordsRequestFlag = (matchingRows != null);
                    Recordset recordset = searchCriteria.IRSearchCriteria.LoadSearchResults();
                    global::Pivotal.Interop.Com.IRTable table = ((IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria).ListView.BaseSRL.Table;
                    if (matchingRows != null)
                        matchingRows = ((IPrivate_SearchCriteria)searchCriteria.IRSearchCriteria).CountOfMatchingRecords;
                    return new CoreDataTable(recordset, table.TableName, table.PrimaryKeyField.FieldName);
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
            }
            #endregion
            #region RetrieveDataAndTemplate
            /// <summary>
            /// Retrieves the data and template.
            /// </summary>
            /// <param name="taskName">The name of the task containing the calculation.</param>
            /// <param name="methodName">The name of the method used to calculate the template and populate the data set.</param>
            /// <param name="calculationParameters">Input and output calculation parameters. On input, these parameters are used by the task's
            /// optional query and calculation methods. On output, the values may be updated by the task's calculation method.</param>
            /// <param name="templateParameters">Input parameters used when the task's optional calculation method is a <see cref="LookupCalculation"/>
            /// or an <see cref="LookupQueryCalculation"/> to calculate a dynamic <see cref="DataTemplate"/> based
            /// on the optional data template parameters.</param>
            /// <param name="calculatedTemplate">When the method returns, contains the calculated data template.</param>
            /// <returns>The calculated data set.</returns>
            public DataSet RetrieveDataAndTemplate(string taskName, string methodName,
                ref object[] calculationParameters, ParameterList templateParameters, out DataTemplate calculatedTemplate)
            {
                object irFormDataParameters = ((templateParameters == null) || (templateParameters.Count == 0)) ? null : templateParameters.ParameterListObject;
                byte[] serializedCalcParams;
                BinaryFormatter serializationFormatter = new BinaryFormatter { Binder = SafeSerializationBinder.Instance };
                using (MemoryStream serializedCalcParamsMS = new MemoryStream())
                {
                    serializationFormatter.Serialize(serializedCalcParamsMS, taskName);
                    serializationFormatter.Serialize(serializedCalcParamsMS, methodName);
                    serializationFormatter.Serialize(serializedCalcParamsMS, calculationParameters);
                    serializedCalcParams = serializedCalcParamsMS.ToArray();
                }

                IRForm irFormTemplate = default;
                try
                {
                    bool hasSerializedException = false;
                    object irCalcParams = serializedCalcParams;
                    object irRecordsets = ((IPrivate_SysClnt)m_client.IRSysClnt).private_RetrieveDataAndTemplate2(
                        ref irCalcParams, ref irFormDataParameters, taskName, methodName, ref irFormTemplate, ref hasSerializedException);
                    serializedCalcParams = (byte[])irCalcParams;
                    if (hasSerializedException)
                    {
                        // The server serialized the error in place of the calculation parameters
                        using (MemoryStream serializedCalcParamsMS = new MemoryStream(serializedCalcParams))
                            throw (Exception)serializationFormatter.Deserialize(serializedCalcParamsMS);
                    }
                    // Retrieve the serialized output and input/output calculation parameters
                    using (MemoryStream serializedCalcParamsMS = new MemoryStream(serializedCalcParams))
                        calculationParameters = (object[])serializationFormatter.Deserialize(serializedCalcParamsMS);
                    if (templateParameters != null)
                        templateParameters.ParameterListObject = irFormDataParameters;
                    calculatedTemplate = DataTemplate.Create(irFormTemplate);
                    return DataService.FormRecordsetsToDataSet(calculatedTemplate, irRecordsets);
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
            }
            #endregion
            #region FormManager Methods
            /// <summary>
            /// Returns a new, populated data set for the specified data template.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>True</code> indicates the service should read directly from the database.</param>
            /// <returns>A new, populated data set.</returns>
            public DataSet NewData(DataTemplate template, ParameterList parameters, bool direct)
            {
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;
                object irException = null;
                object irRecordsets;
                try
                {
                    irRecordsets = ((IPrivate_Form)template.IRForm).private_NewData(ref irFormDataParameters, ref irException);
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
                if (irException != null)
                    throw DeserializeException((byte[])irException);
                if (parameters != null)
                    parameters.ParameterListObject = irFormDataParameters;
                return DataService.FormRecordsetsToDataSet(template, irRecordsets);
            }

            /// <summary>
            /// Creates a new record in the database.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="data">The data set that contains the data elements used to create the new record in the database.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>The result.</returns>
            public Id AddData(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
            {
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;
                CoreDataSet coreDataSet = (CoreDataSet)data;
                object irRecordsets = coreDataSet.ToRecordsets();
                object irException = null;
                Id primaryKey;
                try
                {
                    primaryKey = Id.Create(((IPrivate_Form)template.IRForm).private_AddData(irRecordsets, ref irFormDataParameters, ref irException));
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
                if (irException != null)
                    throw DeserializeException((byte[])irException);
                coreDataSet.Resync();
                data.AcceptChanges();
                if (parameters != null)
                    parameters.ParameterListObject = irFormDataParameters;
                return primaryKey;
            }

            /// <summary>
            /// Returns a new, populated data set for adding a new secondary to the specified parent table.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="secondaryName">The name of the data section designated as the secondary table.</param>
            /// <param name="table">The empty secondary data table.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            public void NewSecondaryData(DataTemplate template, string secondaryName, DataTable table,
                ParameterList parameters, bool direct)
            {
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;
                CoreDataTable coreTable = (CoreDataTable)table;
                Recordset recordset = coreTable.Recordset;
                object irException = null;
                try
                {
                    ((IPrivate_Form)template.IRForm).private_NewSecondaryData(secondaryName, ref irFormDataParameters, recordset, ref irException);
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
                if (irException != null)
                    throw DeserializeException((byte[])irException);
                coreTable.Resync();
                if (parameters != null)
                    parameters.ParameterListObject = irFormDataParameters;
            }

            /// <summary>
            /// Retrieves the data set for the specified template and row identifier.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="rowId">The row identifier.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>True</code> indicates the service should read directly from the database.</param>
            /// <returns>The resulting data set.</returns>
            public DataSet LoadData(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
            {
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;
                object irException = null;
                object irRecordsets;
                try
                {
                    irRecordsets = ((IPrivate_Form)template.IRForm).private_LoadData(rowId.ToByteArray(), ref irFormDataParameters, ref irException);
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
                if (irException != null)
                    throw DeserializeException((byte[])irException);
                if (parameters != null)
                    parameters.ParameterListObject = irFormDataParameters;
                return DataService.FormRecordsetsToDataSet(template, irRecordsets);
            }

            /// <summary>
            /// Saves the changed data elements in the specified data set.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="data">The data set that contains changed data elements to save to the database.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>True</code> indicates the service should read directly from the database.</param>
            public void SaveData(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
            {
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;
                CoreDataSet coreDataSet = (CoreDataSet)data;
                object irRecordsets = coreDataSet.ToRecordsets();
                object irException = null;
                try
                {
                    ((IPrivate_Form)template.IRForm).private_SaveData(irRecordsets, ref irFormDataParameters, ref irException);
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
                if (irException != null)
                    throw DeserializeException((byte[])irException);
                coreDataSet.Resync();
                data.AcceptChanges();
                if (parameters != null)
                    parameters.ParameterListObject = irFormDataParameters;
            }

            /// <summary>
            /// Deletes the specified row.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="rowId">The row to delete.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>True</code> indicates the service should read directly from the database.</param>
            public void DeleteData(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
            {
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;
                object irException = null;
                try
                {
                    ((IPrivate_Form)template.IRForm).private_DeleteData(rowId.ToByteArray(), ref irFormDataParameters, ref irException);
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
                if (irException != null)
                    throw DeserializeException((byte[])irException);
                if (parameters != null)
                    parameters.ParameterListObject = irFormDataParameters;
            }
            #endregion FormManager Methods
            #region FormManagerExternal Methods
            /// <summary>
            /// Retrieves the binary large object (BLOB) using the specified parameters.
            /// </summary>
            /// <param name="searchResultsList">The search results list.</param>
            /// <param name="column">The column.</param>
            /// <param name="rowId">The row identifier.</param>
            /// <returns>The binary large object (BLOB).</returns>
            public byte[] LoadAttachmentHelper(SearchResultsList searchResultsList, SearchColumn column, Id rowId)
            {
                byte[] data = null;
                try
                {
                    data = (byte[])((IPrivate_SearchResultsList)searchResultsList.IRSearchResultsList).private_LoadSearchAttachmentForField(
                        column.IRResultsListField, rowId.ToByteArray());
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
                return data;
            }

            /// <summary>
            /// Retrieves the binary large to byte array based on the form and column specified.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="column">The column.</param>
            /// <param name="row">The row.</param>
            public void LoadAttachmentHelper(DataTemplate template, DataSectionColumn column, DataRow row)
            {
                CoreDataTable table = null;
                try
                {
                    table = (CoreDataTable)row.Table;
                    CoreDataSet dataSet = (CoreDataSet)table.DataSet;
                    string tableName = table.TableName;
                    object secondaryRowId;
                    object columnId = column.Column.Id.ToByteArray();
                    if (template.PrimaryDataSection.Name.Equals(tableName))
                    {
                        string primaryKeyName = template.PrimaryDataSection.Table.PrimaryKeyColumn.Name;
                        if ((row.IsNull(primaryKeyName)) || (Id.IsIdTemporary(row[primaryKeyName])))
                            throw new ArgumentException(global::Pivotal.Core.CoreResource.InvalidAttachmentPrimaryKey, "row");
                        secondaryRowId = null;
                    }
                    else
                    {
                        string primaryKeyName = column.Column.Table.PrimaryKeyColumn.Name;
                        if ((row.IsNull(primaryKeyName)) || (Id.IsIdTemporary(row[primaryKeyName])))
                            throw new ArgumentException(global::Pivotal.Core.CoreResource.InvalidAttachmentPrimaryKey, "row");
                        secondaryRowId = (byte[])row[primaryKeyName];
                    }
                    ((IPrivate_Form)template.IRForm).LoadFormAttachment(dataSet.ToRecordsets(), columnId, secondaryRowId);
                    table.SuppressEvents = true;
                    bool hadChanges = dataSet.HasChanges();
                    table.Resync();
                    if (!hadChanges && dataSet.HasChanges())
                        dataSet.AcceptChanges();
                    table.SuppressEvents = false;
                    table = null;
                }
                catch (COMException ex)
                {
                    throw COMExceptionConverter.Convert(ex);
                }
                finally
                {
                    if (table != null)
                        table.SuppressEvents = false;
                }
            }
            #endregion FormManagerExternal Methods
            #endregion
            #region Private Fields
            /// <summary>
            /// The reference to the associated SystemProxy client fro the product.
            /// </summary>
            private SystemClient m_client;
            #endregion
            #region Notification Info
            /// <summary>
            /// Private class that provides an object that is shared between threads.
            /// </summary>
            private class NotificationInfo
            {
                #region Construction
                /// <summary>
                /// Prevents a default instance of the <see cref="NotificationInfo"/> class from being created.
                /// </summary>
                NotificationInfo()
                {
                }

                /// <summary>
                /// Initializes a new instance of the <see cref="NotificationInfo"/> class.
                /// </summary>
                /// <param name="notificationRequest">The notification request.</param>
                /// <param name="xmlDocument">The XML document.</param>
                internal NotificationInfo(NotificationRequest notificationRequest, XmlDocument xmlDocument)
                {
                    if (notificationRequest == null)
                        throw new ArgumentNullException("notificationRequest");
                    if (xmlDocument == null)
                        throw new ArgumentNullException("xmlDocument");
                    m_notificationRequest = notificationRequest;
                    m_xmlDocument = xmlDocument;
                }
                #endregion
                #region Internal Properties
                /// <summary>
                /// Gets the notification request.
                /// </summary>
                /// <value>The notification request.</value>
                internal NotificationRequest NotificationRequest
                {
                    get
                    {
                        return m_notificationRequest;
                    }
                }

                /// <summary>
                /// Gets the XML document.
                /// </summary>
                /// <value>The XML document.</value>
                internal XmlDocument XmlDocument
                {
                    get
                    {
                        return m_xmlDocument;
                    }
                }
                #endregion
                #region Private Fields
                private NotificationRequest m_notificationRequest;
                private XmlDocument m_xmlDocument;
                #endregion
            }
            #endregion
        }
        #endregion
        #region ProxyHelper Class
        /// <summary>
        /// The <see cref="ProxyHelper"/> uses the Business Object Proxy Interop Layer (BOP) to
        /// provide all client data services. This class is prefered over the SystemHelper
        /// (e.g. SystemProxy) option.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            #region Construction
            /// <summary>
            /// Initializes a new instance of the <see cref="ProxyHelper"/> class.
            /// </summary>
            /// <param name="userProfile">The user profile.</param>
            internal ProxyHelper(UserProfile userProfile)
            {
                m_userProfile = userProfile;
            }
            #endregion

            #region Interface Methods
            #region DataService Methods
            #region LoadDescriptors
            /// <summary>
            /// Loads the table's descriptors using the specified request.
            /// </summary>
            /// <param name="request">The request settings used to retrieve the descriptors.</param>
            /// <returns>A collection of descriptors for the specified table.</returns>
            /// <exception cref="ArgumentException">The request is invalid.</exception>
            /// <exception cref="InvalidOperationException">The request is invalid.</exception>
            public DescriptorDictionary LoadDescriptors(DescriptorRequest request)
            {
                object[] searchParameterValues = request.SearchParameterValues.ToArray();
                Id.ConvertIdsToByteArrays(ref searchParameterValues);

                byte[] searchId = (request.SearchId == null) ? null : request.SearchId.ToByteArray();

                bool retrievalDirectionSucceeding = request.RetrievalDirection == RetrievalDirection.Succeeding;

                int sortDirection = (request.SortDirection == SortDirection.Ascending) ? (int)SortDirection.Ascending : (int)SortDirection.Descending;

                string startPrefix = String.IsNullOrEmpty(request.StartPrefix) ? String.Empty : request.StartPrefix;

                byte[] priorId = request.StartId == null ? null : request.StartId.ToByteArray();

                object[] callParams = new object[]
                {
                   searchParameterValues,
                   searchId,
                   retrievalDirectionSucceeding,
                   sortDirection,
                   request.MaxCount,
                   startPrefix,
                   priorId,
                   request.Table.Id.ToByteArray()
                };

                bool[] byRefParameters = new bool[8];
                using (var stream = new StreamReaderHelper(this.m_userProfile.SystemProxyHelper.CallServerMethod(true,
                    this.m_userProfile, "LoadDescriptors", callParams, byRefParameters) as byte[]))
                {
                    return new DescriptorDictionary(stream);
                }

            }
            #endregion LoadDescriptors
            #endregion DataService Methods
            #region SearchResultsList Methods
            #region LoadData
            /// <summary>
            /// Loads the data for the specified search criteria.
            /// </summary>
            /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
            /// <param name="notificationRequest">An optional notification request.</param>
            /// <returns>The data table containing the data.</returns>
            public DataTable LoadData(SearchCriteria searchCriteria, NotificationRequest notificationRequest)
            {

                int? resultRows = 0;
                this._processActiveNotifications = true;
                DataTable data = this.LoadDataRequest(searchCriteria, ref resultRows);
                if (!searchCriteria.HasActiveNotifications)
                    throw new System.ArgumentException(global::Pivotal.Core.CoreResource.SearchCriteriaNotActive, "searchCriteria");
                searchCriteria.Conditions.Add(new SearchCondition(searchCriteria.SearchResultsList.Table.PrimaryKeyColumn, DordeLix.Pivotal.Engine.Types.Searches.ConditionOperator.Equal, null));
                AsyncOperation asyncOperation = AsyncOperationManager.CreateOperation(notificationRequest);
                notificationRequest.Initialize(searchCriteria, this.queueId, asyncOperation);
                new Thread(this.NotificationWorkerThread) { IsBackground = true }.Start(notificationRequest);
                return data;
            }

            /// <summary>
            /// Loads the data asynchronously for the specified search criteria.
            /// </summary>
            /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
            /// <param name="notificationRequest">An optional notification request.</param>
            /// <returns>A task resulting in the resuling data table.</returns>
            /// <exception cref="System.ArgumentException">The search criteria is not active.</exception>
            public async Task<DataTable> LoadDataAsync(SearchCriteria searchCriteria, NotificationRequest notificationRequest)
            {
                this._processActiveNotifications = true;
                var (Data, MatchingRows) = await this.LoadDataRequestAsync(searchCriteria, true).ConfigureAwait(false);
                if (!searchCriteria.HasActiveNotifications)
                    throw new System.ArgumentException(global::Pivotal.Core.CoreResource.SearchCriteriaNotActive, "searchCriteria");
                searchCriteria.Conditions.Add(new SearchCondition(searchCriteria.SearchResultsList.Table.PrimaryKeyColumn, DordeLix.Pivotal.Engine.Types.Searches.ConditionOperator.Equal, null));
                AsyncOperation asyncOperation = AsyncOperationManager.CreateOperation(notificationRequest);
                notificationRequest.Initialize(searchCriteria, this.queueId, asyncOperation);
                new Thread(this.NotificationWorkerThread) { IsBackground = true }.Start(notificationRequest);
                return Data;
            }


            /// <summary>
            /// Worker thread that retrieves and immediately closes the HTTP response.
            /// </summary>
            /// <param name="state">The state object.</param>
            private void NotificationWorkerThread(object state)
            {
                NotificationRequest notificationRequest = (NotificationRequest)state;
                try
                {
                    string getQueueMessageUrl = String.Format(CultureInfo.InvariantCulture,
                        "{0}/ePower/RNoteSE/RNoteSE.dll?{1}&60",
                        m_userProfile.SystemProxyHelper.ServerUrl.GetLeftPart(UriPartial.Authority),
                        notificationRequest.QueueId);
                    while (!notificationRequest.IsCancelled)
                    {
                        HttpWebRequest getQueueMessageRequest = (HttpWebRequest)WebRequest.Create(new Uri(getQueueMessageUrl));
                        getQueueMessageRequest.UserAgent = String.Format(CultureInfo.InvariantCulture, "Pivotal System Proxy (PID {0})", System.Diagnostics.Process.GetCurrentProcess().Id);
                        if (getQueueMessageRequest.Proxy != null)
                            getQueueMessageRequest.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        getQueueMessageRequest.Timeout = 200000; // 200 seconds
                        getQueueMessageRequest.ServicePoint.UseNagleAlgorithm = false;
                        HttpWebResponse getQueueMessageResponse = (HttpWebResponse)getQueueMessageRequest.GetResponse();
                        using (getQueueMessageResponse)
                        {
                            using (Stream stream = getQueueMessageResponse.GetResponseStream())
                            {
                                if (!notificationRequest.IsCancelled)
                                {
                                    XmlDocument xmlDocument = new XmlDocument();
                                    xmlDocument.Load(stream);
                                    notificationRequest.AsyncOperation.Post(ProcessNotification, new NotificationInfo(notificationRequest, xmlDocument));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    notificationRequest.Cancel();
                    NotificationEventArgs e = new NotificationEventArgs(ex);
                    notificationRequest.OnNotificationEventHandler(notificationRequest, e);
                }
            }

            /// <summary>
            /// Callback delegate for processing the XmlDocument on the original thread.
            /// </summary>
            /// <param name="state">The state object.</param>
            private void ProcessNotification(object state)
            {
                NotificationInfo notificationInfo = (NotificationInfo)state;
                NotificationRequest notificationRequest = notificationInfo.NotificationRequest;
                XmlDocument xmlDocument = notificationInfo.XmlDocument;
                try
                {
                    SearchCriteria searchCriteria = notificationRequest.SearchCriteria;
                    string operation = xmlDocument.FirstChild.Name;
                    switch (operation)
                    {
                        case "noteAdd":
                            {
                                string primaryKey = xmlDocument.FirstChild.ChildNodes[1].InnerText;
                                searchCriteria.Conditions[searchCriteria.Conditions.Count - 1].Value = Id.Create(primaryKey).ToByteArray();
                                int? rows = null;
                                using (var data = LoadDataRequest(notificationRequest.SearchCriteria, ref rows))
                                {
                                    if (data.Rows.Count > 0)
                                    {
                                        NotificationEventArgs e = new NotificationEventArgs(data, null, null);
                                        notificationRequest.OnNotificationEventHandler(notificationRequest, e);
                                    }
                                }
                            }
                            break;
                        case "noteUpdate":
                            {
                                string primaryKey = xmlDocument.FirstChild.ChildNodes[1].InnerText;
                                searchCriteria.Conditions[searchCriteria.Conditions.Count - 1].Value = Id.Create(primaryKey).ToByteArray();
                                int? rows = null;
                                using (var data = LoadDataRequest(notificationRequest.SearchCriteria, ref rows))
                                {
                                    if (data.Rows.Count > 0)
                                    {
                                        NotificationEventArgs e = new NotificationEventArgs(null, data, null);
                                        notificationRequest.OnNotificationEventHandler(notificationRequest, e);
                                    }
                                }
                            }
                            break;
                        case "noteDelete":
                            {
                                string primaryKey = xmlDocument.FirstChild.ChildNodes[1].InnerText;
                                List<Id> list = new List<Id> (
                                    new Id[] { Id.Create(primaryKey) });
                                ReadOnlyCollection<Id> deletedRowIds = new ReadOnlyCollection<Id>(list);
                                NotificationEventArgs e = new NotificationEventArgs(null, null, deletedRowIds);
                                notificationRequest.OnNotificationEventHandler(notificationRequest, e);
                            }
                            break;
                        case "noteError":
                            notificationRequest.Cancel();
                            break;
                    }
                }
                catch (COMException ex)
                {
                    notificationRequest.Cancel();
                    NotificationEventArgs e = new NotificationEventArgs(COMExceptionConverter.Convert(ex));
                    notificationRequest.OnNotificationEventHandler(notificationRequest, e);
                }
                catch (Exception ex)
                {
                    notificationRequest.Cancel();
                    NotificationEventArgs e = new NotificationEventArgs(ex);
                    notificationRequest.OnNotificationEventHandler(notificationRequest, e);
                }
            }
            #endregion
            #endregion
            #region MailMerge Methods
            #region LoadUnsavedMailMergeData
            /// <summary>
            /// Loads the unsaved mail merge data using the specified mail merge and filter type.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="filterType">The type of filter used to limit the mail merge data.</param>
            /// <param name="id">The id used to filter the mail merge data.</param>
            /// <param name="parameters">The optional mail merge parameters.</param>
            /// <returns>The filtered mail merge data in a data table.</returns>
            public DataTable LoadUnsavedMailMergeData(UserMailMerge mailMerge, MailMergeFilterType filterType, Id id,
                 object[] parameters)
            {
                object[] callParams = new object[]
                {
                    null,  // out param for Descriptor Columns
                    ((parameters == null) ? Type.Missing : parameters), // LE parameter values array
                    ((id == null) ? null : id.ToByteArray()), // last ID of the row (for DETAIL filter)
                    (int)filterType,
                    null, // out param for Key Columns
                    mailMerge.FilterId == null ? null : mailMerge.FilterId.ToByteArray(),
                    mailMerge.Table.Id.ToByteArray(),
                    (int)mailMerge.JoinType,
                    mailMerge.GetMailMergeDefinition()
                };
                var byRefParameters = new bool[] { true, false, false, false, false, false, false, false, false };
                var dataTable = m_userProfile.SystemProxyHelper.CallServerMethod(true, m_userProfile, "BuildLERecordset3",
                    callParams, byRefParameters) as DataTable;
                dataTable.TableName = mailMerge.Table.Name;
                using (StreamReaderHelper stream = new StreamReaderHelper(callParams[0] as byte[]))
                {
                    var columns = UserMailMerge.Create(stream, m_userProfile);
                    mailMerge.DescriptorColumns = columns.DescriptorColumns;
                    mailMerge.KeyColumns = columns.KeyColumns;
                }
                return dataTable;
            }

            /// <summary>
            /// Loads the unsaved mail merge  data asynchronously using the specified mail merge and filter type.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="filterType">The type of filter used to limit the mail merge data.</param>
            /// <param name="id">The id used to filter the mail merge data.</param>
            /// <param name="parameters">The optional mail merge parameters.</param>
            /// <returns>A task resulting in the filtered mail merge data in a data table.</returns>
            public async Task<DataTable> LoadUnsavedMailMergeDataAsync(UserMailMerge mailMerge, MailMergeFilterType filterType, Id id,
                 object[] parameters)
            {
                var callParams = new object[]
                {
                    null,  // out param for Descriptor Columns
                    ((parameters == null) ? Type.Missing : parameters), // LE parameter values array
                    ((id == null) ? null : id.ToByteArray()), // last ID of the row (for DETAIL filter)
                    (int)filterType,
                    null, // out param for Key Columns
                    mailMerge.FilterId == null ? null : mailMerge.FilterId.ToByteArray(),
                    mailMerge.Table.Id.ToByteArray(),
                    (int)mailMerge.JoinType,
                    mailMerge.GetMailMergeDefinition()
                };
                var byRefParameters = new bool[] { true, false, false, false, false, false, false, false, false };
                var dataTable = (await m_userProfile.SystemProxyHelper.CallServerMethodAsync(true, m_userProfile, "BuildLERecordset3",
                    callParams, byRefParameters).ConfigureAwait(false)).Item1 as DataTable;
                dataTable.TableName = mailMerge.Table.Name;
                using (StreamReaderHelper stream = new StreamReaderHelper(callParams[0] as byte[]))
                {
                    var columns = UserMailMerge.Create(stream, m_userProfile);
                    mailMerge.DescriptorColumns = columns.DescriptorColumns;
                    mailMerge.KeyColumns = columns.KeyColumns;
                }
                return dataTable;
            }

            /// <summary>
            /// Loads the unsaved mail merge data using the <paramref name="mailMerge"/> and specified search criteria.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
            /// <returns>The search-filtered mail merge data in a data table.</returns>
            public DataTable LoadUnsavedMailMergeData(UserMailMerge mailMerge, SearchCriteria searchCriteria)
            {
                byte[] searchCriteriaBytes;
                using (StreamWriterHelper writerHelper = new StreamWriterHelper())
                {
                    searchCriteria.WriteToStream(writerHelper);
                    searchCriteriaBytes = writerHelper.ToArray(false);
                }
                var callParams = new object[]
                {
                    null,  // out param for Descriptor Columns
                    Type.Missing, // no LE parameter values array
                    null, // no last ID of the row (for Detail filter)
                    (int)LEFilterType.filterByNone,
                    searchCriteriaBytes,
                    mailMerge.FilterId == null ? null : mailMerge.FilterId.ToByteArray(),
                    mailMerge.Table.Id.ToByteArray(),
                    (int)mailMerge.JoinType,
                    mailMerge.GetMailMergeDefinition()
                };
                var hasRetVal = new[] { true, false, false, false, false, false, false, false, false };
                var dataTable = m_userProfile.SystemProxyHelper.CallServerMethod(true, m_userProfile, "BuildLERecordset3",
                    callParams, hasRetVal) as DataTable;
                dataTable.TableName = mailMerge.Table.Name;
                using (StreamReaderHelper stream = new StreamReaderHelper(callParams[0] as byte[]))
                {
                    var columns = UserMailMerge.Create(stream, m_userProfile);
                    mailMerge.DescriptorColumns = columns.DescriptorColumns;
                    mailMerge.KeyColumns = columns.KeyColumns;
                }
                return dataTable;
            }

            /// <summary>
            /// Loads the unsaved mail merge asynchronously using the <paramref name="mailMerge"/> and specified search criteria.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
            /// <returns>A task resulting in the search-filtered mail merge data in a data table.</returns>
            public async Task<DataTable> LoadUnsavedMailMergeDataAsync(UserMailMerge mailMerge, SearchCriteria searchCriteria)
            {
                byte[] searchCriteriaBytes;
                using (StreamWriterHelper writerHelper = new StreamWriterHelper())
                {
                    searchCriteria.WriteToStream(writerHelper);
                    searchCriteriaBytes = writerHelper.ToArray(false);
                }
                var callParams = new object[]
                {
                    null,  // out param for Descriptor Columns
                    Type.Missing, // no LE parameter values array
                    null, // no last ID of the row (for Detail filter)
                    (int)LEFilterType.filterByNone,
                    searchCriteriaBytes,
                    mailMerge.FilterId == null ? null : mailMerge.FilterId.ToByteArray(),
                    mailMerge.Table.Id.ToByteArray(),
                    (int)mailMerge.JoinType,
                    mailMerge.GetMailMergeDefinition()
                };
                var hasRetVal = new[] { true, false, false, false, false, false, false, false, false };
                var dataTable = (await m_userProfile.SystemProxyHelper.CallServerMethodAsync(true, m_userProfile, "BuildLERecordset3",
                    callParams, hasRetVal).ConfigureAwait(false)).Item1 as DataTable;
                dataTable.TableName = mailMerge.Table.Name;
                using (StreamReaderHelper stream = new StreamReaderHelper(callParams[0] as byte[]))
                {
                    var columns = UserMailMerge.Create(stream, m_userProfile);
                    mailMerge.DescriptorColumns = columns.DescriptorColumns;
                    mailMerge.KeyColumns = columns.KeyColumns;
                }
                return dataTable;
            }
            #endregion
            #region LoadMailMergeData
            /// <summary>
            /// Loads the filtered mail merge data using the <paramref name="mailMerge"/>.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="filterType">The type of filter used to limit the mail merge data.</param>
            /// <param name="id">The id used to filter the mail merge data.</param>
            /// <param name="parameters">The optional mail merge parameters.</param>
            /// <returns>The filtered mail merge data in a data table.</returns>
            public DataTable LoadMailMergeData(MailMerge mailMerge, MailMergeFilterType filterType, Id id,
                               object[] parameters)
            {
                object[] callParams = new object[]
                {
                        ((parameters == null) ? Type.Missing : parameters), // LE parameter values array
                        ((id == null) ? null : id.ToByteArray()), // last ID of the row (for DETAIL filter)
                        (int)filterType,
                        mailMerge.Id.ToByteArray()
                };
                var hasRetVal = new[] { false, false, false, false };
                var dataTable = m_userProfile.SystemProxyHelper.CallServerMethod(true,
                    m_userProfile, "BuildLERecordset", callParams, hasRetVal) as DataTable;
                dataTable.TableName = mailMerge.Table.Name;
                return dataTable;
            }

            /// <summary>
            /// Loads the filtered mail merge data asynchronously using the <paramref name="mailMerge"/>.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="filterType">The type of filter used to limit the mail merge data.</param>
            /// <param name="id">The id used to filter the mail merge data.</param>
            /// <param name="parameters">The optional mail merge parameters.</param>
            /// <returns>A task resulting in the filtered mail merge data in a data table.</returns>
            public async Task<DataTable> LoadMailMergeDataAsync(MailMerge mailMerge, MailMergeFilterType filterType, Id id,
                               object[] parameters)
            {
                var callParams = new object[]
                {
                        ((parameters == null) ? Type.Missing : parameters), // LE parameter values array
                        ((id == null) ? null : id.ToByteArray()), // last ID of the row (for DETAIL filter)
                        (int)filterType,
                        mailMerge.Id.ToByteArray()
                };
                var hasRetVal = new[] { false, false, false, false };
                var dataTable = (await m_userProfile.SystemProxyHelper.CallServerMethodAsync(true,
                    m_userProfile, "BuildLERecordset", callParams, hasRetVal).ConfigureAwait(false)).Item1 as DataTable;
                dataTable.TableName = mailMerge.Table.Name;
                return dataTable;
            }

            /// <summary>
            /// Loads the search filtered mail merge data using the <paramref name="mailMerge"/> and specified search criteria.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
            /// <returns>The search-filtered mail merge data in a data table.</returns>
            public DataTable LoadMailMergeData(MailMerge mailMerge, SearchCriteria searchCriteria)
            {
                byte[] searchCriteriaBytes;
                using (StreamWriterHelper writerHelper = new StreamWriterHelper())
                {
                    searchCriteria.WriteToStream(writerHelper);
                    searchCriteriaBytes = writerHelper.ToArray(false);
                }
                var callParams = new object[]
                {
                        searchCriteriaBytes,
                        mailMerge.Id.ToByteArray()
                };
                var hasRetVal = new[] { false, false };
                var dataTable = m_userProfile.SystemProxyHelper.CallServerMethod(true,
                    m_userProfile, "BuildLERecordset2", callParams, hasRetVal) as DataTable;
                dataTable.TableName = mailMerge.Table.Name;
                return dataTable;
            }

            /// <summary>
            /// Loads the search filtered mail merge data asynchronously using the <paramref name="mailMerge"/> and specified search criteria.
            /// </summary>
            /// <param name="mailMerge">The mail merge used to populate the data table.</param>
            /// <param name="searchCriteria">The search criteria used to populate the data table.</param>
            /// <returns>A task resulting in the search-filtered mail merge data in a data table.</returns>
            public async Task<DataTable> LoadMailMergeDataAsync(MailMerge mailMerge, SearchCriteria searchCriteria)
            {
                byte[] searchCriteriaBytes;
                using (StreamWriterHelper writerHelper = new StreamWriterHelper())
                {
                    searchCriteria.WriteToStream(writerHelper);
                    searchCriteriaBytes = writerHelper.ToArray(false);
                }
                var callParams = new object[]
                {
                        searchCriteriaBytes,
                        mailMerge.Id.ToByteArray()
                };
                var hasRetVal = new[] { false, false };
                var dataTable = (await m_userProfile.SystemProxyHelper.CallServerMethodAsync(true,
                    m_userProfile, "BuildLERecordset2", callParams, hasRetVal).ConfigureAwait(false)).Item1 as DataTable;
                dataTable.TableName = mailMerge.Table.Name;
                return dataTable;
            }
            #endregion
            #endregion
            #region SearchCriteria Methods
            #region LoadDataRequest
            /// <summary>
            /// Loads the search results for the specified search criteria.
            /// </summary>
            /// <param name="searchCriteria">The search criteria.</param>
            /// <param name="matchingRows">When not <code>null</code>, signals a count of the matching rows should be returned.</param>
            /// <returns>A data table containing the search results.</returns>
            public DataTable LoadDataRequest(SearchCriteria searchCriteria, ref int? matchingRows)
            {
                searchCriteria.CountOfMatchingRecordsRequestFlag = (matchingRows != null);
                byte[] searchCriteriaBytes;
                using (StreamWriterHelper writerHelper = new StreamWriterHelper())
                {
                    searchCriteria.WriteToStream(writerHelper);
                    searchCriteriaBytes = writerHelper.ToArray(false);
                }

                object serverResults;
                if (matchingRows != null)
                {
                    var callParams = new object[]
                    {
                        null,
                        null,
                        searchCriteriaBytes
                    };
                    var byRefParameters = new[] { false, true, false };
                    if (_processActiveNotifications)
                    {
                        matchingRows = 0;
                        queueId = null;
                        callParams = new object[]
                        {
                            queueId,
                            matchingRows,
                            searchCriteriaBytes
                        };
                        byRefParameters = new[] { true, true, false };
                    }
                    serverResults = m_userProfile.SystemProxyHelper.CallServerMethod(true,
                        m_userProfile, "LoadSearchResults2", callParams, byRefParameters);
                    queueId = (string)callParams[0];
                    matchingRows = (int)callParams[1];
                }
                else
                {
                    var callParams = new object[] { searchCriteriaBytes };
                    var byRefParameters = new[] { false };
                    serverResults = m_userProfile.SystemProxyHelper.CallServerMethod(true,
                        m_userProfile, "LoadSearchResults", callParams, byRefParameters);
                }

                using (StreamReaderHelper stream = new StreamReaderHelper(serverResults as byte[]))
                {
                    var primaryKeyColumn = searchCriteria.SearchResultsList.Table.PrimaryKeyColumn;
                    return stream.ReadAsDataTable(searchCriteria.SearchResultsList.Table.Name, primaryKeyColumn == null ? string.Empty : primaryKeyColumn.Name);
                }
            }

            /// <summary>
            /// Loads the search results asynchronously for the specified search criteria.
            /// </summary>
            /// <param name="searchCriteria">The search criteria.</param>
            /// <param name="includeMatchingRowsCount">When true, includes a query for the number of matching rows.</param>
            /// <returns>A task resulting in the search results and the number of matching rows, if requested.</returns>
            public async Task<(DataTable Data, int? MatchingRows)> LoadDataRequestAsync(SearchCriteria searchCriteria, bool includeMatchingRowsCount)
            {
                searchCriteria.CountOfMatchingRecordsRequestFlag = includeMatchingRowsCount;
                byte[] searchCriteriaBytes;
                using (StreamWriterHelper writerHelper = new StreamWriterHelper())
                {
                    searchCriteria.WriteToStream(writerHelper);
                    searchCriteriaBytes = writerHelper.ToArray(false);
                }
                (object Value, Exception Exception) results = default;
                int? matchedRows = null;
                if (includeMatchingRowsCount)
                {
                    var callParams = new object[]
                    {
                        null,
                        null,
                        searchCriteriaBytes
                    };
                    var byRefParameters = new[] { false, true, false };
                    if (_processActiveNotifications)
                    {
                        matchedRows = 0;
                        queueId = null;
                        callParams = new object[]
                        {
                            queueId,
                            matchedRows,
                            searchCriteriaBytes
                        };
                        byRefParameters = new[] { true, true, false };
                    }

                    results = await m_userProfile.SystemProxyHelper.CallServerMethodAsync(true,
                        m_userProfile, "LoadSearchResults2", callParams, byRefParameters).ConfigureAwait(false);
                    queueId = (string)callParams[0];
                    matchedRows = (int)callParams[1];
                }
                else
                {
                    var callParams = new object[] { searchCriteriaBytes };
                    var byRefParameters = new[] { false };
                    results = await m_userProfile.SystemProxyHelper.CallServerMethodAsync(true,
                        m_userProfile, "LoadSearchResults", callParams, byRefParameters).ConfigureAwait(false);
                }

                using (StreamReaderHelper stream = new StreamReaderHelper(results.Value as byte[]))
                {
                    var primaryKeyColumn = searchCriteria.SearchResultsList.Table.PrimaryKeyColumn;
                    return (stream.ReadAsDataTable(searchCriteria.SearchResultsList.Table.Name, primaryKeyColumn == null ? string.Empty : primaryKeyColumn.Name), matchedRows);
                }
            }
            #endregion
            #endregion
            #region RetrieveDataAndTemplate
            /// <summary>
            /// Retrieves the data and template.
            /// </summary>
            /// <param name="taskName">The name of the task containing the calculation.</param>
            /// <param name="methodName">The name of the method used to calculate the template and populate the data set.</param>
            /// <param name="calculationParameters">Input and output calculation parameters. On input, these parameters are used by the task's
            /// optional query and calculation methods. On output, the values may be updated by the task's calculation method.</param>
            /// <param name="templateParameters">Input parameters used when the task's optional calculation method is a <see cref="LookupCalculation"/>
            /// or an <see cref="LookupQueryCalculation"/> to calculate a dynamic <see cref="DataTemplate"/> based
            /// on the optional data template parameters.</param>
            /// <param name="calculatedTemplate">When the method returns, contains the calculated data template.</param>
            /// <returns>The calculated data set.</returns>
            public DataSet RetrieveDataAndTemplate(string taskName, string methodName,
                ref object[] calculationParameters, ParameterList templateParameters, out DataTemplate calculatedTemplate)
            {
                object irFormDataParameters = ((templateParameters == null) || (templateParameters.Count == 0)) ? null : templateParameters.ParameterListObject;
                byte[] serializedCalcParams;
                BinaryFormatter serializationFormatter = new BinaryFormatter { Binder = SafeSerializationBinder.Instance };
                using (MemoryStream serializedCalcParamsMS = new MemoryStream())
                {
                    serializationFormatter.Serialize(serializedCalcParamsMS, taskName);
                    serializationFormatter.Serialize(serializedCalcParamsMS, methodName);
                    serializationFormatter.Serialize(serializedCalcParamsMS, calculationParameters);
                    serializedCalcParams = serializedCalcParamsMS.ToArray();
                }
                var callParams = new object[]
                    {
                    false,
                    null,
                    methodName,
                    taskName,
                    irFormDataParameters,
                    serializedCalcParams
                    };
                var hasReturnValue = new[] { true, true, false, false, true, true };
                var recordsets = m_userProfile.SystemProxyHelper.CallServerMethod(true,
                    m_userProfile, "RetrieveDataAndTemplate2", callParams, hasReturnValue, out var serverException) as byte[];
                serializedCalcParams = callParams[5] as byte[];
                if ((bool)callParams[0])
                {
                    // if response.ReturnValue(0) is TRUE then error was serialized in response.ReturnValue(5)
                    using (MemoryStream serializedCalcParamsMS = new MemoryStream(serializedCalcParams))
                        throw (Exception)serializationFormatter.Deserialize(serializedCalcParamsMS);
                }
                else if (serverException != null)
                {
                    // if response.Exception is set then some other error occurred
                    throw serverException;
                }
                else
                {
                    // Retrieve the serialized output and input/output calculation parameters
                    using (MemoryStream serializedCalcParamsMS = new MemoryStream(serializedCalcParams))
                        calculationParameters = (object[])serializationFormatter.Deserialize(serializedCalcParamsMS);
                    if (templateParameters != null)
                        templateParameters.ParameterListObject = callParams[4];
                    var template = m_userProfile.GetMetaItem<DataTemplate>(Id.Create(callParams[1]));
                    var data = DataSetFromByteArray(recordsets as byte[], template);
                    calculatedTemplate = template;
                    return data;
                }
            }

            /// <summary>
            /// Retrieves the data and template.
            /// </summary>
            /// <param name="taskName">The name of the task containing the calculation.</param>
            /// <param name="methodName">The name of the method used to calculate the template and populate the data set.</param>
            /// <param name="calculationParameters">Input and output calculation parameters. On input, these parameters are used by the task's
            /// optional query and calculation methods. On output, the values may be updated by the task's calculation method.</param>
            /// <param name="templateParameters">Input parameters used when the task's optional calculation method is a <see cref="LookupCalculation"/>
            /// or an <see cref="LookupQueryCalculation"/> to calculate a dynamic <see cref="DataTemplate"/> based
            /// on the optional data template parameters.</param>
            /// <returns>A task resulting in the calculated data set.</returns>
            public async Task<(DataSet Data, object[] UpdatedCalculationParameters, DataTemplate CalculatedTemplate)> RetrieveDataAndTemplateAsync(string taskName, string methodName,
                object[] calculationParameters, ParameterList templateParameters)
            {
                object irFormDataParameters = ((templateParameters == null) || (templateParameters.Count == 0)) ? null : templateParameters.ParameterListObject;
                byte[] serializedCalcParams = null;
                BinaryFormatter formatter = new BinaryFormatter { Binder = SafeSerializationBinder.Instance };
                using (var stream = new MemoryStream())
                {
                    formatter.Serialize(stream, taskName);
                    formatter.Serialize(stream, methodName);
                    formatter.Serialize(stream, calculationParameters);
                    serializedCalcParams = stream.ToArray();
                }
                var callParams = new object[]
                    {
                    false,
                    null,
                    methodName,
                    taskName,
                    irFormDataParameters,
                    serializedCalcParams
                    };
                var hasReturnValue = new[] { true, true, false, false, true, true };
                var response = await m_userProfile.SystemProxyHelper.CallServerMethodAsync(true,
                    m_userProfile, "RetrieveDataAndTemplate2", callParams, hasReturnValue).ConfigureAwait(false);
                serializedCalcParams = callParams[5] as byte[];
                if ((bool)callParams[0])
                {
                    // if response.ReturnValue(0) is TRUE then error was serialized in response.ReturnValue(5)
                    using (var ms = new MemoryStream(serializedCalcParams))
                        throw (Exception)formatter.Deserialize(ms);
                }
                else if (response.Item2 != null)
                {
                    // if response.Exception is set then some other error occurred
                    throw response.Item2;
                }
                else
                {
                    // Retrieve the serialized output and input/output calculation parameters
                    using (var ms = new MemoryStream(serializedCalcParams))
                        calculationParameters = (object[])formatter.Deserialize(ms);
                    if (templateParameters != null)
                        templateParameters.ParameterListObject = callParams[4];
                    var template = m_userProfile.GetMetaItem<DataTemplate>(Id.Create(callParams[1]));
                    var data = DataSetFromByteArray(response.Item1 as byte[], template);
                    return (data, calculationParameters, template);
                }
            }
            #endregion
            #region FormManager Methods
            /// <summary>
            /// Returns a new, populated data set for the specified data template.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>True</code> indicates the service should read directly from the database.</param>
            /// <returns>A new, populated data set.</returns>
            public DataSet NewData(DataTemplate template, ParameterList parameters, bool direct)
            {

                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;

                string ndDirect = direct ? "DIRECT" : null;
                object[] callParams;
                callParams = new object[]
                    {
                        ndDirect,
                        irFormDataParameters,
                        template.Id.ToByteArray()
                    };

                var hasReturnValue = new[] { true, true, false };
                var serverData = m_userProfile.SystemProxyHelper.CallServerMethod(true, m_userProfile, "NewFormData2",
                    callParams, hasReturnValue, out var serverException) as byte[];

                if (callParams[0] != null && callParams[0].ToString() != "DIRECT")
                    throw DeserializeException((byte[])callParams[0]);

                if ((serverException != null) && (serverException.Message != ""))
                    throw serverException;
                if (parameters != null)
                    parameters.ParameterListObject = callParams[1];

                return DataSetFromByteArray(serverData, template);
            }

            /// <summary>
            /// Returns a task resulting in a new, populated data set for the specified data template.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>A task resulting in a new, populated data set.</returns>
            public async Task<DataSet> NewDataAsync(DataTemplate template, ParameterList parameters, bool direct)
            {

                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;


                string ndDirect = direct ? "DIRECT" : null;

                var callParams = new[]
                {
                    ndDirect,
                    irFormDataParameters,
                    template.Id.ToByteArray()
                };
                var hasReturnValue = new[] { true, true, false };
                var response = await m_userProfile.SystemProxyHelper.CallServerMethodAsync(true, m_userProfile, "NewFormData2",
                    callParams, hasReturnValue).ConfigureAwait(false);

                if ((callParams[0] != null) && (callParams[0].ToString() != "DIRECT"))
                    throw DeserializeException((byte[])callParams[0]);

                if ((response.Item2 != null) && (response.Item2.Message != ""))
                    throw response.Item2;
                if (parameters != null)
                    parameters.ParameterListObject = callParams[1];

                return DataSetFromByteArray(response.Item1 as byte[], template);
            }

            /// <summary>
            /// Creates a new record in the database.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="data">The data set that contains the data elements used to create the new record in the database.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>The result.</returns>
            public Id AddData(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
            {
                var isLegacyProxyDataSet = !(data is ProxyDataSet);
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;

                bool[] hasReturnValue = null;

                Exception serverException;
                string addDirect = direct ? "DIRECT" : null;
                object[] callParams;

                if (m_userProfile.SystemProxyHelper.ServerVersion < SystemProxyHelper.SERVER_VERSION_SP13)
                {
                    callParams = new object[]
                    {
                        null,
                        irFormDataParameters,
                        data,
                        template.Id.ToByteArray()
                    };

                    hasReturnValue = new[] { true, true, false, false };
                }
                else
                {
                    callParams = new object[]
                    {
                        isLegacyProxyDataSet,
                        addDirect,
                        irFormDataParameters,
                        data,
                        template.Id.ToByteArray()
                    };

                    hasReturnValue = new[] { false, true, true, false, false };
                }

                var result = m_userProfile.SystemProxyHelper.CallServerMethod(false,
                    m_userProfile, "AddFormData2", callParams, hasReturnValue, out serverException);

                if ((callParams[callParams.Length - 4] != null) && (callParams[1].ToString() != addDirect))
                    throw DeserializeException((byte[])callParams[callParams.Length - 4]);

                if ((serverException != null) && (serverException.Message != ""))
                    throw serverException;
                data.AcceptChanges();
                if (parameters != null)
                    parameters.ParameterListObject = callParams[callParams.Length - 3];
                return Id.Create(result);
            }

            /// <summary>
            /// Creates a new record in the database asynchronously.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="data">The data set that contains the data elements used to create the new record in the database.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>A task resulting in the result.</returns>
            public async Task<Id> AddDataAsync(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
            {
                var isLegacyProxyDataSet = !(data is ProxyDataSet);
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;

                bool[] hasReturnValue = null;
                string addDirect = direct ? "DIRECT" : null;
                object[] callParams;

                if (m_userProfile.SystemProxyHelper.ServerVersion < SystemProxyHelper.SERVER_VERSION_SP13)
                {
                    callParams = new object[]
                    {
                        null,
                        irFormDataParameters,
                        data,
                        template.Id.ToByteArray()
                    };


                    hasReturnValue = new[] { true, true, false, false };
                }
                else
                {
                    callParams = new object[]
                    {
                        isLegacyProxyDataSet,
                        addDirect,
                        irFormDataParameters,
                        data,
                        template.Id.ToByteArray()
                    };

                    hasReturnValue = new[] { false, true, true, false, false };
                }

                // Response: Item1 contains the primary key while Item2 contains the server exception
                var response = await m_userProfile.SystemProxyHelper.CallServerMethodAsync(false,
                    m_userProfile, "AddFormData2", callParams, hasReturnValue).ConfigureAwait(false);

                if ((callParams[callParams.Length - 4] != null) && (callParams[1].ToString() != addDirect))
                    throw DeserializeException((byte[])callParams[callParams.Length - 4]);

                if ((response.Item2 != null) && (!String.IsNullOrWhiteSpace(response.Item2.Message)))
                    throw response.Item2;

                data.AcceptChanges();
                if (parameters != null)
                    parameters.ParameterListObject = callParams[callParams.Length - 3];

                return Id.Create(response.Item1);
            }

            /// <summary>
            /// Returns a new, populated data set for adding a new secondary to the specified parent table.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="secondaryName">The name of the data section designated as the secondary table.</param>
            /// <param name="table">The empty secondary data table.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            public void NewSecondaryData(DataTemplate template, string secondaryName, DataTable table,
                ParameterList parameters, bool direct)
            {
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;

                string nsdDirect = direct ? "DIRECT" : null;
                Exception serverException;
                var callParams = new[]
                {
                    nsdDirect,
                    irFormDataParameters,
                    secondaryName,
                    template.Id.ToByteArray()
                };
                var hasReturnValue = new[] { true, true, false, false };
                DataTable serverTable = m_userProfile.SystemProxyHelper.CallServerMethod(true,
                    m_userProfile, "NewSecondaryData2", callParams, hasReturnValue, out serverException) as DataTable;

                if ((callParams[0] != null) && (callParams[0].ToString() != nsdDirect))
                    throw DeserializeException((byte[])callParams[0]);

                if ((serverException != null) && (serverException.Message != ""))
                    throw serverException;
                if (parameters != null)
                    parameters.ParameterListObject = callParams[1];
                DataColumn newPkColumn = null;
                if (table.PrimaryKey != null && table.PrimaryKey.Length == 1)
                {
                    newPkColumn = serverTable.Columns[table.PrimaryKey[0].ColumnName];
                    if (newPkColumn != null && newPkColumn.DataType != typeof(byte[]))
                        newPkColumn = null;
                }
                foreach (DataRow newRow in serverTable.Rows)
                {
                    if (newPkColumn != null && newRow.IsNull(newPkColumn))
                        newRow[newPkColumn] = Id.CreateTemporaryIdByteArray();
                    table.ImportRow(newRow);
                }
            }

            /// <summary>
            /// Returns a task with a new, populated data set for adding a new secondary to the specified parent table.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="secondaryName">The name of the data section designated as the secondary table.</param>
            /// <param name="table">The empty secondary data table.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            public async Task NewSecondaryDataAsync(DataTemplate template, string secondaryName, DataTable table,
                ParameterList parameters, bool direct)
            {
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;

                string nsdDirect = direct ? "DIRECT" : null;
                var callParams = new[]
                {
                    nsdDirect,
                    irFormDataParameters,
                    secondaryName,
                    template.Id.ToByteArray()
                };
                var hasReturnValue = new[] { true, true, false, false };
                var response = await m_userProfile.SystemProxyHelper.CallServerMethodAsync(true,
                    m_userProfile, "NewSecondaryData2", callParams, hasReturnValue).ConfigureAwait(false);

                if ((callParams[0] != null) && (callParams[0].ToString() != nsdDirect))
                    throw DeserializeException((byte[])callParams[0]);

                if ((response.Item2 != null) && (response.Item2.Message != ""))
                    throw response.Item2;
                if (parameters != null)
                    parameters.ParameterListObject = callParams[1];
                DataColumn newPkColumn = null;
                DataTable serverTable = response.Item1 as DataTable;
                if (table.PrimaryKey != null && table.PrimaryKey.Length == 1)
                {
                    newPkColumn = serverTable.Columns[table.PrimaryKey[0].ColumnName];
                    if (newPkColumn != null && newPkColumn.DataType != typeof(byte[]))
                        newPkColumn = null;
                }
                foreach (DataRow newRow in serverTable.Rows)
                {
                    if (newPkColumn != null && newRow.IsNull(newPkColumn))
                        newRow[newPkColumn] = Id.CreateTemporaryIdByteArray();
                    table.ImportRow(newRow);
                }
            }

            /// <summary>
            /// Retrieves the data set for the specified template and row identifier.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="rowId">The row identifier.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>The resulting data set.</returns>
            public DataSet LoadData(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
            {
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;

                string ldDirect = direct ? "DIRECT" : null;
                Exception serverException;
                object[] callParams;
                callParams = new object[]
                {
                        ldDirect,
                        irFormDataParameters,
                        rowId.ToByteArray(),
                        template.Id.ToByteArray()
                    };

                bool[] hasReturnValue = new[] { true, true, false, false };
                byte[] recordsets = m_userProfile.SystemProxyHelper.CallServerMethod(true,
                    m_userProfile, "LoadFormData2", callParams, hasReturnValue, out serverException) as byte[];

                if ((callParams[0] != null) && (callParams[0].ToString() != ldDirect))
                    throw DeserializeException((byte[])callParams[0]);

                if ((serverException != null) && (!String.IsNullOrWhiteSpace(serverException.Message)))
                    throw serverException;
                if (parameters != null)
                    parameters.ParameterListObject = callParams[1];
                return DataSetFromByteArray(recordsets, template);
            }

            /// <summary>
            /// Retrieves the data set for the specified template and row identifier asynchronously.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="rowId">The row identifier.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>The resulting data set.</returns>
            public async Task<DataSet> LoadDataAsync(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
            {
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;

                string ldDirect = direct ? "DIRECT" : null;
                object[] callParams;
                callParams = new object[]
                {
                        ldDirect,
                        irFormDataParameters,
                        rowId.ToByteArray(),
                        template.Id.ToByteArray()
                    };

                bool[] hasReturnValue = new[] { true, true, false, false };
                var response = await m_userProfile.SystemProxyHelper.CallServerMethodAsync(true,
                    m_userProfile, "LoadFormData2", callParams, hasReturnValue).ConfigureAwait(false);

                if ((callParams[0] != null) && (callParams[0].ToString() != ldDirect))
                    throw DeserializeException((byte[])callParams[0]);

                if ((response.Item2 != null) && (!String.IsNullOrWhiteSpace(response.Item2.Message)))
                    throw response.Item2;
                if (parameters != null)
                    parameters.ParameterListObject = callParams[1];
                return DataSetFromByteArray(response.Item1 as byte[], template);
            }

            /// <summary>
            /// Saves the changed data elements in the specified data set.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="data">The data set that contains changed data elements to save to the database.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            public void SaveData(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
            {
                var isLegacyProxyDataSet = !(data is ProxyDataSet);
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;

                byte[] irDeletedSecondaryRowIds;
                using (StreamWriterHelper serializedRowIdsHelper = new StreamWriterHelper())
                {
                    for (int i = 1; i < data.Tables.Count; i++)
                    {
                        DataTable deletedTable = data.Tables[i].GetChanges(DataRowState.Deleted);
                        if (deletedTable == null)
                        {
                            serializedRowIdsHelper.Write(0);
                        }
                        else
                        {
                            DataColumn primaryKeyColumn = deletedTable.Columns[template.SecondaryDataSections[i - 1].Table.PrimaryKeyColumn.Name];
                            serializedRowIdsHelper.Write(deletedTable.Rows.Count);
                            foreach (DataRow row in deletedTable.Rows)
                                serializedRowIdsHelper.Write((byte[])row[primaryKeyColumn, DataRowVersion.Original]);
                        }
                    }
                    irDeletedSecondaryRowIds = serializedRowIdsHelper.ToArray(false);
                }
                string sfdDirect = direct ? "DIRECT" : null;
                object[] callParams;
                bool[] hasReturnValue = null;
                if (m_userProfile.SystemProxyHelper.ServerVersion < SystemProxyHelper.SERVER_VERSION_SP13)
                {
                    callParams = new object[]
                    {
                        null,
                        irFormDataParameters,
                        irDeletedSecondaryRowIds,
                        data,
                        template.Id.ToByteArray()
                    };
                    hasReturnValue = new[] { true, true, false, false, false };
                }
                else
                {
                    callParams = new object[]
                    {
                        isLegacyProxyDataSet,
                        sfdDirect,
                        irFormDataParameters,
                        irDeletedSecondaryRowIds,
                        data,
                        template.Id.ToByteArray()
                    };
                    hasReturnValue = new[] { false, true, true, false, false, false };
                }

                m_userProfile.SystemProxyHelper.CallServerMethod(false,
                    m_userProfile, "SaveFormData2", callParams, hasReturnValue, out var serverException);

                if ((callParams[callParams.Length - 5] != null) && (callParams[1].ToString() != sfdDirect))
                    throw DeserializeException((byte[])callParams[callParams.Length - 5]);

                if ((serverException != null) && (serverException.Message != ""))
                    throw serverException;
                data.AcceptChanges();
                if (parameters != null)
                    parameters.ParameterListObject = callParams[callParams.Length - 4];
            }

            /// <summary>
            /// Saves the changed data elements in the specified data set asynchronously.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="data">The data set that contains changed data elements to save to the database.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>A task for asynchronous processing.</returns>
            public async Task SaveDataAsync(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
            {
                var isLegacyProxyDataSet = !(data is ProxyDataSet);
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;

                byte[] irDeletedSecondaryRowIds;
                using (StreamWriterHelper serializedRowIdsHelper = new StreamWriterHelper())
                {
                    for (int i = 1; i < data.Tables.Count; i++)
                    {
                        DataTable deletedTable = data.Tables[i].GetChanges(DataRowState.Deleted);
                        if (deletedTable == null)
                        {
                            serializedRowIdsHelper.Write(0);
                        }
                        else
                        {
                            DataColumn primaryKeyColumn = deletedTable.Columns[template.SecondaryDataSections[i - 1].Table.PrimaryKeyColumn.Name];
                            serializedRowIdsHelper.Write(deletedTable.Rows.Count);
                            foreach (DataRow row in deletedTable.Rows)
                                serializedRowIdsHelper.Write((byte[])row[primaryKeyColumn, DataRowVersion.Original]);
                        }
                    }
                    irDeletedSecondaryRowIds = serializedRowIdsHelper.ToArray(false);
                }

                string saveDirect = direct ? "DIRECT" : null;
                object[] callParams;
                bool[] hasReturnValue = null;
                if (m_userProfile.SystemProxyHelper.ServerVersion < SystemProxyHelper.SERVER_VERSION_SP13)
                {
                    callParams = new object[]
                    {
                        null,
                        irFormDataParameters,
                        irDeletedSecondaryRowIds,
                        data,
                        template.Id.ToByteArray()
                    };
                    hasReturnValue = new[] { true, true, false, false, false };
                }
                else
                {
                    callParams = new object[]
                    {
                        isLegacyProxyDataSet,
                        saveDirect,
                        irFormDataParameters,
                        irDeletedSecondaryRowIds,
                        data,
                        template.Id.ToByteArray()
                    };
                    hasReturnValue = new[] { false, true, true, false, false, false };
                }

                var response = await m_userProfile.SystemProxyHelper.CallServerMethodAsync(false,
                    m_userProfile, "SaveFormData2", callParams, hasReturnValue).ConfigureAwait(false);

                if ((callParams[callParams.Length - 5] != null) && (callParams[1].ToString() != saveDirect))
                    throw DeserializeException((byte[])callParams[callParams.Length - 5]);

                if ((response.Item2 != null) && (!String.IsNullOrWhiteSpace(response.Item2.Message)))
                    throw response.Item2;

                data.AcceptChanges();
                if (parameters != null)
                    parameters.ParameterListObject = callParams[callParams.Length - 4];
            }

            /// <summary>
            /// Deletes the specified row.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="rowId">The row to delete.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            public void DeleteData(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
            {
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;

                string fdDirect = direct ? "DIRECT" : null;
                Exception serverException;
                object[] callParams;
                callParams = new object[]
                {
                        fdDirect,
                        irFormDataParameters,
                        rowId.ToByteArray(),
                        template.Id.ToByteArray()
                    };

                bool[] hasReturnValue = new[] { true, true, false, false };
                m_userProfile.SystemProxyHelper.CallServerMethod(false,
                    m_userProfile, "DeleteFormData2", callParams, hasReturnValue, out serverException);
                if ((callParams[0] != null) && (callParams[0].ToString() != "DIRECT"))
                    throw DeserializeException((byte[])callParams[0]);

                if ((serverException != null) && (serverException.Message != ""))
                    throw serverException;
                if (parameters != null)
                    parameters.ParameterListObject = callParams[1];
            }

            /// <summary>
            /// Deletes the specified row asynchronously.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="rowId">The row to delete.</param>
            /// <param name="parameters">The form parameters.</param>
            /// <param name="direct"><code>true</code> indicates the service should read directly from the database.</param>
            /// <returns>A task for asynchronous processing.</returns>
            public async Task DeleteDataAsync(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
            {
                object irFormDataParameters = ((parameters != null) && (parameters.Count > 0)) ? parameters.ParameterListObject : null;

                string fdDirect = direct ? "DIRECT" : null;
                object[] callParams;
                callParams = new object[]
                {
                        fdDirect,
                        irFormDataParameters,
                        rowId.ToByteArray(),
                        template.Id.ToByteArray()
                    };
                bool[] hasReturnValue = new[] { true, true, false, false };
                var response = await m_userProfile.SystemProxyHelper.CallServerMethodAsync(false,
                    m_userProfile, "DeleteFormData2", callParams, hasReturnValue).ConfigureAwait(false);
                if ((callParams[0] != null) && (callParams[0].ToString() != "DIRECT"))
                    throw DeserializeException((byte[])callParams[0]);

                if ((response.Item2 != null) && (!String.IsNullOrWhiteSpace(response.Item2.Message)))
                    throw response.Item2;
                if (parameters != null)
                    parameters.ParameterListObject = callParams[1];
            }
            #endregion FormManager Methods
            #region FormManagerExternal Methods
            /// <summary>
            /// Retrieves the binary large object (BLOB) using the specified parameters.
            /// </summary>
            /// <param name="searchResultsList">The search results list.</param>
            /// <param name="column">The column.</param>
            /// <param name="rowId">The row identifier.</param>
            /// <returns>The binary large object (BLOB).</returns>
            public byte[] LoadAttachmentHelper(SearchResultsList searchResultsList, SearchColumn column, Id rowId)
            {
                var table = searchResultsList.Table;
                if (column.IsMultiTable)
                    table = column.Column.Table;
                var callParams = new object[]
                {
                    column.Column.Id.ToByteArray(),
                    rowId.ToByteArray(),
                    table.Id.ToByteArray(),
                };
                var hasRetval = new bool[3];
                return (m_userProfile.SystemProxyHelper.CallServerMethod(true,
                    m_userProfile, "LoadSearchAttachment", callParams, hasRetval) as byte[]);
            }

            /// <summary>
            /// Retrieves the binary large object (BLOB) using the specified parameters asynchronously.
            /// </summary>
            /// <param name="searchResultsList">The search results list.</param>
            /// <param name="column">The column.</param>
            /// <param name="rowId">The row identifier.</param>
            /// <returns>A task resulting in the binary large object (BLOB).</returns>
            public async Task<byte[]> LoadAttachmentHelperAsync(SearchResultsList searchResultsList, SearchColumn column, Id rowId)
            {
                var table = searchResultsList.Table;
                if (column.IsMultiTable)
                    table = column.Column.Table;
                var callParams = new object[]
                {
                    column.Column.Id.ToByteArray(),
                    rowId.ToByteArray(),
                    table.Id.ToByteArray(),
                };
                var hasRetval = new bool[3];
                var result = await m_userProfile.SystemProxyHelper.CallServerMethodAsync(true,
                    m_userProfile, "LoadSearchAttachment", callParams, hasRetval).ConfigureAwait(false);
                return result.Item1 as byte[];
            }

            /// <summary>
            /// Retrieves the binary large to byte array based on the form and column specified.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="column">The column.</param>
            /// <param name="row">The row.</param>
            public void LoadAttachmentHelper(DataTemplate template, DataSectionColumn column, DataRow row)
            {

                DataTable table = row.Table;
                DataSet dataSet = table.DataSet;
                DataTable primaryTable = dataSet.Tables[template.PrimaryDataSection.Name];
                DataRow primaryRow = (primaryTable.Rows.Count > 0) ? primaryTable.Rows[0] : null;
                var primaryKeyName = template.PrimaryDataSection.Table.PrimaryKeyColumn.Name;
                if ((primaryRow == null) || (primaryRow.IsNull(primaryKeyName)) || (Id.IsIdTemporary(primaryRow[primaryKeyName])))
                    throw new ArgumentException(global::Pivotal.Core.CoreResource.InvalidAttachmentPrimaryKey, "row");
                object primaryRowId = primaryRow[primaryKeyName];
                var tableName = table.TableName;
                byte[] columnId = column.Column.Id.ToByteArray();
                byte[] secondaryRowId;
                if (template.PrimaryDataSection.Name.Equals(tableName))
                {
                    secondaryRowId = null;
                }
                else
                {
                    primaryKeyName = column.Column.Table.PrimaryKeyColumn.Name;
                    if ((row.IsNull(primaryKeyName)) || (Id.IsIdTemporary(row[primaryKeyName])))
                        throw new ArgumentException(global::Pivotal.Core.CoreResource.InvalidAttachmentPrimaryKey, "row");
                    secondaryRowId = (byte[])row[primaryKeyName];
                }
                var callParams = new object[]
                {
                    secondaryRowId,
                    columnId,
                    primaryRowId,
                    template.Id.ToByteArray()
                };
                var hasRetval = new[] { false, false, false, false };
                byte[] data = m_userProfile.SystemProxyHelper.CallServerMethod(true,
                    m_userProfile, "LoadFormAttachment", callParams, hasRetval) as byte[];
                if (secondaryRowId == null)
                {
                    // Primary data section attachment
                    var changeState = (row.RowState != DataRowState.Unchanged);
                    if (data != null && data.Length > 0)
                        row[column.Name] = data;
                    else
                        row[column.Name] = DBNull.Value;
                    if (!changeState)
                        row.AcceptChanges();
                }
                else
                {
                    // Secondary data section attachment
                    Id rowIdentifier = Id.Create(secondaryRowId);
                    for (int i = 0; i < template.SecondaryDataSections.Count; i++)
                    {
                        SecondaryDataSection section = template.SecondaryDataSections[i];
                        if (section.DataSectionColumns.Contains(column.Id))
                        {
                            DataSectionColumn dataSectionColumn = section.DataSectionColumns[column.Id];
                            foreach (DataRow row2 in dataSet.Tables[i + 1].Rows)
                            {
                                if (rowIdentifier == Id.Create(row2[primaryKeyName]))
                                {
                                    var changeState = (row2.RowState != DataRowState.Unchanged);
                                    if (data != null && data.Length > 0)
                                        row2[dataSectionColumn.Name] = data;
                                    else
                                        row2[dataSectionColumn.Name] = DBNull.Value;
                                    if (!changeState)
                                        row2.AcceptChanges();
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Retrieves the binary large to byte array based on the form and column specified asynchronously.
            /// </summary>
            /// <param name="template">The template.</param>
            /// <param name="column">The column.</param>
            /// <param name="row">The row.</param>
            public async Task LoadAttachmentHelperAsync(DataTemplate template, DataSectionColumn column, DataRow row)
            {

                DataTable table = row.Table;
                DataSet dataSet = table.DataSet;
                DataTable primaryTable = dataSet.Tables[template.PrimaryDataSection.Name];
                DataRow primaryRow = (primaryTable.Rows.Count > 0) ? primaryTable.Rows[0] : null;
                string pkColumnName = template.PrimaryDataSection.Table.PrimaryKeyColumn.Name;
                if ((primaryRow == null) || (primaryRow.IsNull(pkColumnName)) || (Id.IsIdTemporary(primaryRow[pkColumnName])))
                    throw new ArgumentException(global::Pivotal.Core.CoreResource.InvalidAttachmentPrimaryKey, "row");
                object primaryRowId = primaryRow[pkColumnName];
                var tableName = table.TableName;
                byte[] columnId = column.Column.Id.ToByteArray();
                byte[] secondaryRowId;
                if (template.PrimaryDataSection.Name.Equals(tableName))
                {
                    secondaryRowId = null;
                }
                else
                {
                    pkColumnName = column.Column.Table.PrimaryKeyColumn.Name;
                    if ((row.IsNull(pkColumnName)) || (Id.IsIdTemporary(row[pkColumnName])))
                        throw new ArgumentException(global::Pivotal.Core.CoreResource.InvalidAttachmentPrimaryKey, "row");
                    secondaryRowId = (byte[])row[pkColumnName];
                }
                var callParams = new object[]
                {
                    secondaryRowId,
                    columnId,
                    primaryRowId,
                    template.Id.ToByteArray()
                };
                var hasRetval = new[] { false, false, false, false };
                var response = await m_userProfile.SystemProxyHelper.CallServerMethodAsync(true,
                    m_userProfile, "LoadFormAttachment", callParams, hasRetval).ConfigureAwait(false);
                if (secondaryRowId == null)
                {
                    // Primary data section attachment
                    var changeState = (row.RowState != DataRowState.Unchanged);
                    if (response.Item1 is byte[] data && data.Length > 0)
                        row[column.Name] = data;
                    else
                        row[column.Name] = DBNull.Value;
                    if (!changeState)
                        row.AcceptChanges();
                }
                else
                {
                    // Secondary data section attachment
                    Id rowIdentifier = Id.Create(secondaryRowId);
                    for (int i = 0; i < template.SecondaryDataSections.Count; i++)
                    {
                        SecondaryDataSection section = template.SecondaryDataSections[i];
                        if (section.DataSectionColumns.Contains(column.Id))
                        {
                            DataSectionColumn dataSectionColumn = section.DataSectionColumns[column.Id];
                            foreach (DataRow row2 in dataSet.Tables[i + 1].Rows)
                            {
                                if (rowIdentifier == Id.Create(row2[pkColumnName]))
                                {
                                    var changeState = (row2.RowState != DataRowState.Unchanged);
                                    if (response.Item1 is byte[] data && data.Length > 0)
                                        row2[dataSectionColumn.Name] = data;
                                    else
                                        row2[dataSectionColumn.Name] = DBNull.Value;
                                    if (!changeState)
                                        row2.AcceptChanges();
                                }
                            }
                        }
                    }
                }
            }
            #endregion FormManagerExternal Methods
            #region Private methods
            /// <summary>
            /// Creates a data set from the serialized tables in a byte array.
            /// </summary>
            /// <param name="byteArray">Array of bytes.</param>
            /// <param name="template">The form template.</param>
            /// <returns>Filled DataSet.</returns>
            private DataSet DataSetFromByteArray(byte[] byteArray, DataTemplate template)
            {
                DataSet dataSet = null;
                try
                {
                    dataSet = new ProxyDataSet();
                    dataSet.Locale = CultureInfo.InvariantCulture;
                    using (StreamReaderHelper helper = new StreamReaderHelper(byteArray))
                    {
                        // Build a list of table names and primary key column names
                        var tables = new List<KeyValuePair<string, string>>();
                        tables.Add(
                            new KeyValuePair<string, string>(template.PrimaryDataSection.Name,
                                template.PrimaryDataSection.Table.PrimaryKeyColumn.Name));
                        tables.AddRange(template.SecondaryDataSections.Select(
                            section => new KeyValuePair<string, string>(section.Name,
                                (section.Table.PrimaryKeyColumn == null) ? null : section.Table.PrimaryKeyColumn.Name)));
                        DataTable[] allReturnTables = helper.ReadAsDataTables(tables);
                        foreach (DataTable table in allReturnTables)
                            table.TableNewRow += DataTable_OnTableNewRow;
                        dataSet.Tables.AddRange(allReturnTables);
                    }
                    FormulaTracker.TrackDataSet(m_userProfile, template, dataSet);
                    var ret = dataSet;
                    dataSet = null;
                    return ret;
                }
                finally
                {
                    if (dataSet != null)
                        dataSet.Dispose();
                }
            }

            /// <summary>
            /// Updates temporary ids in the primary or secondary tables.
            /// </summary>
            /// <param name="sender">Data table.</param>
            /// <param name="e">The event arguments.</param>
            private static void DataTable_OnTableNewRow(object sender, DataTableNewRowEventArgs e)
            {
                DataColumn[] pkColumns = e.Row.Table.PrimaryKey;
                if ((pkColumns != null) && (pkColumns.Length == 1))
                {
                    DataColumn pkColumn = pkColumns[0];
                    if ((pkColumn.DataType == typeof(byte[])) && e.Row.IsNull(pkColumn))
                        e.Row[pkColumn] = Id.CreateTemporaryIdByteArray();
                }
            }

            /// <summary>
            /// The associated <see cref="UserProfile"/> instance.
            /// </summary>
            private UserProfile m_userProfile;
            #endregion Private methods
            #region Private Fields
            private bool _processActiveNotifications;

            private string queueId;
            #endregion
            #region Notification Info
            /// <summary>
            /// Private class that provides an object that is shared between threads.
            /// </summary>
            private class NotificationInfo
            {
                #region Construction
                /// <summary>
                /// Prevents a default instance of the <see cref="NotificationInfo"/> class from being created.
                /// </summary>
                NotificationInfo()
                {
                }

                /// <summary>
                /// Initializes a new instance of the <see cref="NotificationInfo"/> class.
                /// </summary>
                /// <param name="notificationRequest">The notification request.</param>
                /// <param name="xmlDocument">The XML document.</param>
                internal NotificationInfo(NotificationRequest notificationRequest, XmlDocument xmlDocument)
                {
                    if (notificationRequest == null)
                        throw new ArgumentNullException("notificationRequest");
                    if (xmlDocument == null)
                        throw new ArgumentNullException("xmlDocument");
                    m_notificationRequest = notificationRequest;
                    m_xmlDocument = xmlDocument;
                }
                #endregion
                #region Internal Properties
                /// <summary>
                /// Gets the notification request.
                /// </summary>
                /// <value>The notification request.</value>
                internal NotificationRequest NotificationRequest
                {
                    get
                    {
                        return m_notificationRequest;
                    }
                }

                /// <summary>
                /// Gets the XML document.
                /// </summary>
                /// <value>The XML document.</value>
                internal XmlDocument XmlDocument
                {
                    get
                    {
                        return m_xmlDocument;
                    }
                }
                #endregion
                #region Private Fields
                private NotificationRequest m_notificationRequest;
                private XmlDocument m_xmlDocument;
                #endregion
            }
            #endregion
        }
        #endregion
        #endregion
    }
}
