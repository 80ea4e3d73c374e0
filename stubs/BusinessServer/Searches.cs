// Stand-in for the business server's COM type library (Pivotal.Interop.Com), searches: called members only.
using System;
using System.Collections;
using System.Collections.Generic;
using Pivotal.Interop.ADODBLib;

namespace Pivotal.Interop.Com
{
    public interface IRSearches
    {
        int Count { get; }
        System.Collections.IEnumerator GetEnumerator();
        IRSearch this[object index] { get; }
    }

    public interface IRSearch
    {
        SearchBehaviorEnum Behavior { get; }
        IRQuery Query { get; }
        FullTextSearchSetting GetFullTextSetting();
        QuickSearchSetting GetQuickSetting();
        IRListView ObtainListView();
    }

    public interface IRSearch4 : IRSearch
    {
        int NumberParameters { get; }
        object GetParameter(int ix);
    }

    public interface IPrivate_Search : IRSearch
    {
        bool IsOwnedByCurrentUser { get; }
        int NumberConditions { get; }
        bool OrCondition { get; }
        Types.AccessType private_AccessType { get; }
        string private_CreatedByEmployeeName { get; }
        byte[] private_CreatedByUserId { get; }
        string private_EditedByEmployeeName { get; }
        bool private_IsActive { get; }
        bool private_IsRefinement { get; }
        int private_NumberRefinementSearches { get; }
        bool private_OrRefinements { get; }
        IRUserSecurity private_UserProfile { get; }
        object SearchId { get; }
        string SearchName { get; }
        string SearchTitle { get; }
        IRTable Table { get; set; }
        IRSearchCondition GetCondition(int i);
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

    public interface IRQuery2
    {
    }

    public interface IRSearchCriteria
    {
        IRSearchConditions Conditions { get; }
        int CountOfMatchingRecords { get; }
        string SelectionList { set; }
        Recordset LoadSearchResults();
        void set_Condition(byte[] fieldId, object conditionOperator, object value);
    }

    public interface IRSearchCriteria4 : IRSearchCriteria
    {
        string Serialize();
    }

    public interface IPrivate_SearchCriteria : IRSearchCriteria
    {
        bool CountOfMatchingRecordsRequestFlag { get; set; }
        string FullTextSearchString { get; set; }
        int FullTextSearchType { set; }
        IRListView ListView { get; set; }
        bool OrCondition { set; }
        bool OrRefinements { set; }
        byte[] Parameter { set; }
        bool private_IgnorePermissions { set; }
        bool private_IncludeDescriptor { get; set; }
        bool private_IsActive { get; }
        string private_SelectionList { get; }
        byte[] QueryBLOB { set; }
        string QuickSearchString { get; set; }
        int QuickSearchType { set; }
        int ResultsListLimit { get; set; }
        int StartRecord { get; set; }
        byte[] StaticListId { get; set; }
        bool UseSearchSource { set; }
        Recordset LoadSearchResults2(out string queueId);
        void private_AddRefinementSearchId(byte[] refinementId);
        Recordset private_LoadSearchResults(bool disableLockHintReadCommittedLock);
    }

    public interface IRSearchDescriptions
    {
        int Count { get; }
        System.Collections.IEnumerator GetEnumerator();
        IRSearchDescription this[object index] { get; }
    }

    public interface IPrivate_SearchDescriptions : IRSearchDescriptions
    {
        IRSearchDescription private_GetSearchDescription(string name);
    }

    public interface IRSearchDescription
    {
        AccessTypeEnum AccessType { get; }
        SearchBehaviorEnum Behavior { get; }
    }

    public interface IPrivate_SearchDescription : IRSearchDescription
    {
        object Id { get; }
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
        Types.Searches.ParameterOperator Operator { get; }
        private_SearchParameterType private_SearchParameterType { get; }
        object Setting { get; }
    }

    public interface IPrivate_SearchParameter : IRSearchParameter
    {
    }

    public interface IRSearchResultsLists
    {
        int Count { get; }
        System.Collections.IEnumerator GetEnumerator();
        IRSearchResultsList this[object index] { get; }
    }

    public interface IRSearchResultsList
    {
        object SearchResultsListId { get; }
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
        byte[] private_SearchId { set; }
        byte[] private_StaticListId { set; }
    }

    public interface IPrivate_ListView : IRListView
    {
        object private_ListViewId { get; }
        IRTable private_Table { set; }
        bool SortByFTSRank { get; set; }
        void MakeDefault();
        object private_MakeReportBlob();
    }

    public interface IRResultsListFields
    {
        int Count { get; }
        System.Collections.IEnumerator GetEnumerator();
        IRResultsListField_ this[int index] { get; }
    }

    public interface IPrivate_ResultsListFields : IRResultsListFields
    {
    }

    public interface IRResultsListField_
    {
        IRSearchResultsList ResultsList { get; }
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
        object ResultsListFieldId { get; }
        Types.Searches.SortType SortOrder { get; set; }
        int SortPriority { get; set; }
        bool Visible { get; }
    }

    public enum LookupOperatorType
    {
        FullTextSearch,
        IsCurrentContact,
        IsCurrentUser,
        IsCurrentWebContact,
        IsEmpty,
        IsNotCurrentContact,
        IsNotCurrentUser,
        IsNotEmpty,
        IsNotNull,
        IsNull,
        LookupOpBeginsWith,
        LookupOpContains,
        LookupOpEQ,
        LookupOpGE,
        LookupOpGT,
        LookupOpIN,
        LookupOpLE,
        LookupOpLT,
        LookupOpNE,
        LookupOpNotBeginsWith,
        LookupOpNotContains,
        LookupOpNotIN,
        lOperatorIN,
        lOperatorNotIN,
        QuickSearch,
        Subquery1,
        Subquery2
    }

    public enum SearchBehaviorEnum
    {
        SearchNormal = 0,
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
        equal
    }

    public enum private_SearchParameterType
    {
        private_Table
    }

    public struct QuickSearchSetting
    {
        public DordeLix.Pivotal.Engine.Types.Searches.QuickSearchCompareType Type;
        public string Value;
    }

    public struct FullTextSearchSetting
    {
        public DordeLix.Pivotal.Engine.Types.Searches.FullTextSearchCompareType Type;
        public string Value;
        public bool UsesSearchSource;
    }
}
