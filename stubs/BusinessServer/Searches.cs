// Stand-in for the business server's COM type library (Pivotal.Interop.Com), searches: called members only.
using System.Collections;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.Searches;
using Pivotal.Interop.ADODBLib;

namespace Pivotal.Interop.Com
{
    public interface IRSearches
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRSearch this[object index] { get; }
    }

    public interface IRSearch
    {
        IRQuery Query { get; }
    }

    public interface IRSearch4 : IRSearch
    {
        int NumberParameters { get; }
        object GetParameter(int ix);
    }

    public interface IPrivate_Search : IRSearch
    {
        SearchBehaviorEnum Behavior { get; }
        bool IsOwnedByCurrentUser { get; }
        int NumberConditions { get; }
        bool OrCondition { get; }
        AccessType private_AccessType { get; }
        string private_CreatedByEmployeeName { get; }
        byte[] private_CreatedByUserId { get; }
        string private_EditedByEmployeeName { get; }
        bool private_IsActive { get; }
        bool private_IsRefinement { get; }
        int private_NumberRefinementSearches { get; }
        bool private_OrRefinements { get; }
        IRUserSecurity private_UserProfile { get; }
        byte[] SearchId { get; }
        string SearchName { get; }
        string SearchTitle { get; }
        IRTable Table { get; set; }
        IRSearchCondition GetCondition(int i);
        FullTextSearchSetting GetFullTextSetting();
        QuickSearchSetting GetQuickSetting();
        IRListView ObtainListView();
        IRSearchCriteria private_CreateSearchCriteria();
        object private_GetBlob(byte[] searchId);
        byte[] private_GetRefinementSearchId(int i);
        string private_XMLSettings(bool arg0);
    }

    public interface IRSearchConditions
    {
        int Count { get; }
        IRSearchCondition this[int index] { get; }
    }

    public interface IRSearchCondition
    {
        IRField Field { get; }
        int Operation { get; }
        object Value { get; set; }
    }

    public interface IRQuery
    {
        byte[] QueryId { get; }
    }

    public interface IRQuery2 : IRQuery
    {
    }

    public interface IRSearchCriteria
    {
        Recordset LoadSearchResults();
    }

    public interface IRSearchCriteria4 : IRSearchCriteria
    {
        string Serialize();
    }

    public interface IPrivate_SearchCriteria : IRSearchCriteria
    {
        IRSearchConditions Conditions { get; }
        int CountOfMatchingRecords { get; }
        bool CountOfMatchingRecordsRequestFlag { get; set; }
        string FullTextSearchString { get; set; }
        int FullTextSearchType { set; }
        IRListView ListView { get; set; }
        bool OrCondition { set; }
        bool OrRefinements { set; }
        object Parameter { set; }
        bool private_IgnorePermissions { set; }
        bool private_IncludeDescriptor { get; set; }
        bool private_IsActive { get; }
        string private_SelectionList { get; }
        byte[] QueryBLOB { set; }
        string QuickSearchString { get; set; }
        int QuickSearchType { set; }
        int ResultsListLimit { get; set; }
        string SelectionList { set; }
        int StartRecord { get; set; }
        byte[] StaticListId { get; set; }
        bool UseSearchSource { set; }
        Recordset LoadSearchResults2(out string queueId);
        void private_AddRefinementSearchId(byte[] refinementId);
        Recordset private_LoadSearchResults(bool disableLockHintReadCommittedLock);
        void set_Condition(byte[] fieldId, object conditionOperator, object value);
    }

    public interface IRSearchDescriptions
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRSearchDescription this[object index] { get; }
    }

    public interface IPrivate_SearchDescriptions : IRSearchDescriptions
    {
        IRSearchDescription private_GetSearchDescription(string name);
    }

    public interface IRSearchDescription
    {
    }

    public interface IPrivate_SearchDescription : IRSearchDescription
    {
        AccessTypeEnum AccessType { get; }
        SearchBehaviorEnum Behavior { get; }
        byte[] Id { get; }
        bool IsOwnedByCurrentUser { get; }
        string private_CreatedByEmployeeName { get; }
        byte[] private_CreatedByUserId { get; }
        string private_DisplayName { get; }
        bool private_IsRefinement { get; }
        string private_Name { get; }
    }

    public interface IRSearchParameter
    {
        object DefaultSetting { get; }
        IRField Field { get; }
        bool HasDefault { get; }
        bool IsOptional { get; }
        ParameterOperator Operator { get; }
        object Setting { get; }
    }

    public interface IPrivate_SearchParameter : IRSearchParameter
    {
        private_SearchParameterType private_SearchParameterType { get; }
    }

    public interface IRSearchResultsLists
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRSearchResultsList this[object index] { get; }
    }

    public interface IRSearchResultsList
    {
        byte[] SearchResultsListId { get; }
        string SearchResultsListName { get; }
        IRTable Table { get; }
    }

    public interface IRSearchResultsList3 : IRSearchResultsList
    {
        IRResultsListFields AvailableColumns { get; }
    }

    public interface IPrivate_SearchResultsList : IRSearchResultsList
    {
        IRListView private_ListView { get; }
        bool RestrictSearchFields { get; }
        object private_LoadSearchAttachmentForField(IRResultsListField_ iRResultsListField, byte[] rowId);
    }

    public interface IRListView
    {
        IRSearchResultsList BaseSRL { get; }
        IRResultsListFields Columns { get; set; }
        bool IsSystem { get; }
    }

    public interface IPrivate_ListView : IRListView
    {
        byte[] private_ListViewId { get; }
        byte[] private_SearchId { set; }
        byte[] private_StaticListId { set; }
        IRTable private_Table { set; }
        bool SortByFTSRank { get; set; }
        void MakeDefault();
        object private_MakeReportBlob();
    }

    public interface IRResultsListFields
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRResultsListField_ this[int index] { get; }
    }

    public interface IPrivate_ResultsListFields : IRResultsListFields
    {
    }

    public interface IRResultsListField_
    {
    }

    public interface IPrivate_ResultsListField : IRResultsListField_
    {
        bool Default { get; set; }
        IRField Field { get; }
        int Ordinal { get; set; }
        string private_DisplayName { get; }
        bool private_IsMultiTable { get; }
        string private_Name { get; }
        IRField private_RealSourceField { get; }
        byte[] private_StyleId { get; }
        int private_Width { get; set; }
        IRSearchResultsList ResultsList { get; }
        byte[] ResultsListFieldId { get; }
        SortType SortOrder { get; set; }
        int SortPriority { get; set; }
        bool Visible { get; }
    }

    public enum LookupOperatorType
    {
        LookupOpEQ = 0,
        LookupOpNE = 1,
        LookupOpLT = 2,
        LookupOpLE = 3,
        LookupOpGT = 4,
        LookupOpGE = 5,
        LookupOpBeginsWith = 6,
        LookupOpNotBeginsWith = 7,
        LookupOpContains = 8,
        LookupOpNotContains = 9,
        LookupOpIN = 10,
        LookupOpNotIN = 11,
        IsNull = 12,
        IsNotNull = 13,
        IsEmpty = 14,
        IsNotEmpty = 15,
        IsCurrentUser = 16,
        IsNotCurrentUser = 17,
        IsCurrentContact = 18,
        IsNotCurrentContact = 19,
        IsCurrentWebContact = 20,
        QuickSearch = 21,
        FullTextSearch = 22,
        lOperatorIN = 23,
        lOperatorNotIN = 24,
        Subquery1 = LookupOpIN,
        Subquery2 = LookupOpNotIN
    }

    public enum SearchBehaviorEnum
    {
        SearchQuick = 1,
        SearchInclude = 2
    }

    public enum SortDirectionEnum
    {
        SortDirectionAscending = 0,
        SortDirectionDescending = 1
    }

    public enum ConditionOperator
    {
        equal = 4 // the engine's ConditionOperator.Equal less one, as conditions travel
    }

    public enum private_SearchParameterType
    {
        private_Table
    }

    public struct QuickSearchSetting
    {
        public QuickSearchCompareType Type;
        public string Value;
    }

    public struct FullTextSearchSetting
    {
        public FullTextSearchCompareType Type;
        public string Value;
        public bool UsesSearchSource;
    }
}
