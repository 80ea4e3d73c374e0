/*
 * Gives the COM helper's synchronous data calls a Task-based form: each method passes its
 * arguments to the synchronous member of the same name and returns a task for that member's
 * result, so searches, mail-merge data, template records and attachments can be awaited. Values
 * that the synchronous calls return through ref or out parameters come back as named tuple members
 * instead, because the caller can only read them once the work has ended. An exception thrown by
 * the synchronous call faults the returned task and is rethrown when the task is awaited.
 */
using System.Data;
using System.Threading.Tasks;
using DordeLix.Pivotal.Engine.Types.DataTemplates;
using DordeLix.Pivotal.Engine.Types.MailMerges;
using DordeLix.Pivotal.Engine.Types.Searches;
using DordeLix.Pivotal.Engine.Types.ServerTasks;

namespace DordeLix.Pivotal.Engine.DataServices.ServerProxy
{
    public partial class ClientDataService
    {
        /// <summary>
        /// The asynchronous members of the COM helper: each runs its synchronous form on a
        /// thread-pool task, as <see cref="DataService"/> does for its COM work.
        /// </summary>
        private partial class SystemHelper
        {
            // Runs on the caller's thread, so the notification operation posts to the caller's context.
            public async Task<DataTable> LoadDataAsync(SearchCriteria searchCriteria, NotificationRequest notificationRequest)
            {
                return LoadData(searchCriteria, notificationRequest);
            }

            public Task<DataTable> LoadUnsavedMailMergeDataAsync(UserMailMerge mailMerge, MailMergeFilterType filterType, Id id, object[] parameters)
            {
                // StartNew without a scheduler argument runs on TaskScheduler.Current, which is
                // the calling task's scheduler when there is one.
                return Task.Factory.StartNew(() => LoadUnsavedMailMergeData(mailMerge, filterType, id, parameters));
            }

            public Task<DataTable> LoadUnsavedMailMergeDataAsync(UserMailMerge mailMerge, SearchCriteria searchCriteria)
            {
                return Task.Factory.StartNew(() => LoadUnsavedMailMergeData(mailMerge, searchCriteria));
            }

            public Task<DataTable> LoadMailMergeDataAsync(MailMerge mailMerge, MailMergeFilterType filterType, Id id, object[] parameters)
            {
                return Task.Factory.StartNew(() => LoadMailMergeData(mailMerge, filterType, id, parameters));
            }

            public Task<DataTable> LoadMailMergeDataAsync(MailMerge mailMerge, SearchCriteria searchCriteria)
            {
                return Task.Factory.StartNew(() => LoadMailMergeData(mailMerge, searchCriteria));
            }

            public Task<(DataTable Data, int? MatchingRows)> LoadDataRequestAsync(SearchCriteria searchCriteria, bool includeMatchingRowsCount)
            {
                return Task.Factory.StartNew(() =>
                {
                    // A non-null count asks the server to count the matching rows.
                    int? matchingRows = includeMatchingRowsCount ? 0 : (int?)null;
                    // For example, includeMatchingRowsCount true starts the count at 0, and
                    // whatever LoadDataRequest writes back through ref becomes MatchingRows; false
                    // leaves it null.
                    DataTable data = LoadDataRequest(searchCriteria, ref matchingRows);
                    return (data, matchingRows);
                });
            }

            public Task<(DataSet Data, object[] UpdatedCalculationParameters, DataTemplate CalculatedTemplate)> RetrieveDataAndTemplateAsync(string taskName, string methodName, object[] calculationParameters,
                ParameterList templateParameters)
            {
                return Task.Factory.StartNew(() =>
                {
                    DataTemplate calculatedTemplate;
                    // The lambda captured the calculationParameters parameter, so the ref call
                    // updates that captured variable and the tuple returns the updated array; the
                    // caller's own variable stays as it was.
                    DataSet data = RetrieveDataAndTemplate(taskName, methodName, ref calculationParameters, templateParameters, out calculatedTemplate);
                    return (data, calculationParameters, calculatedTemplate);
                });
            }

            /// <summary>
            /// These wrappers add no checks of their own, so argument errors raised by the
            /// synchronous call show up as a faulted task rather than as a synchronous throw.
            /// </summary>
            public Task<DataSet> NewDataAsync(DataTemplate template, ParameterList parameters, bool direct)
            {
                return Task.Factory.StartNew(() => NewData(template, parameters, direct));
            }

            public Task<Id> AddDataAsync(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
            {
                return Task.Factory.StartNew(() => AddData(template, data, parameters, direct));
            }

            public Task NewSecondaryDataAsync(DataTemplate template, string secondaryName, DataTable table, ParameterList parameters,
                bool direct)
            {
                return Task.Factory.StartNew(() => NewSecondaryData(template, secondaryName, table, parameters, direct));
            }

            public Task<DataSet> LoadDataAsync(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
            {
                return Task.Factory.StartNew(() => LoadData(template, rowId, parameters, direct));
            }

            public Task SaveDataAsync(DataTemplate template, DataSet data, ParameterList parameters, bool direct)
            {
                return Task.Factory.StartNew(() => SaveData(template, data, parameters, direct));
            }

            public Task DeleteDataAsync(DataTemplate template, Id rowId, ParameterList parameters, bool direct)
            {
                return Task.Factory.StartNew(() => DeleteData(template, rowId, parameters, direct));
            }

            /// <summary>
            /// Returns the attachment bytes; the overload below returns no value, so only its
            /// completion or failure can be awaited.
            /// </summary>
            public Task<byte[]> LoadAttachmentHelperAsync(SearchResultsList searchResultsList, SearchColumn column, Id rowId)
            {
                return Task.Factory.StartNew(() => LoadAttachmentHelper(searchResultsList, column, rowId));
            }

            public Task LoadAttachmentHelperAsync(DataTemplate template, DataSectionColumn column, DataRow row)
            {
                return Task.Factory.StartNew(() => LoadAttachmentHelper(template, column, row));
            }
        }
    }
}
