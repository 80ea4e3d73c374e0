/*
 * Search and query enums, public and internal, each with explicit numbers. Four public enums carry
 * a TypeConverter attribute, so TypeDescriptor.GetConverter returns the named converter class for
 * them instead of the default enum converter. Several sets look alike but are numbered
 * differently: for instance, Equal is 1 in ConditionChildRNodeOperation, 5 in ConditionOperator
 * and 0 in ParameterOperator. A numeric cast between these enums therefore changes the meaning,
 * and values have to be mapped member by member.
 */
using System.ComponentModel;

namespace DordeLix.Pivotal.Engine.Types.Searches
{
    [TypeConverter(typeof(ConditionChildRNodeOperationConverter))]
    public enum ConditionChildRNodeOperation
    {
        None = 0,
        Equal = 1,
        NotEqual = 2,
        LessThan = 3,
        LessThanOrEqual = 4,
        GreaterThan = 5,
        GreaterThanOrEqual = 6,
        BeginsWith = 7,
        NotBeginsWith = 8,
        Contains = 9,
        NotContains = 10,
        In = 11,
        NotIn = 12
    }

    public enum ConditionChildRNodeParameter
    {
        None = 0,
        Today = 1
    }

    public enum ConditionChildRNodeParameterType
    {
        None = 0,
        Open = 1,
        Fixed = 2,
        Default = 3,
        Optional = 4,
        OptionalWithDefault = 5
    }

    /// <summary>
    /// Numbered independently of ConditionChildRNodeOperation: Greater is 1 here, but 1 means Equal
    /// there.
    /// </summary>
    public enum ConditionOperator
    {
        None = 0,
        Greater = 1,
        GreaterOrEqual = 2,
        Less = 3,
        LessOrEqual = 4,
        Equal = 5,
        NotEqual = 6,
        Contains = 7,
        NotContains = 8,
        StartsWith = 9,
        NotStartsWith = 10,
        IsEmpty = 11,
        IsNotEmpty = 12,
        IsDefined = 13,
        IsNotDefined = 14
    }

    [TypeConverter(typeof(FilterChildRNodeOperationConverter))]
    public enum FilterChildRNodeOperation
    {
        None = 0,
        In = 1,
        NotIn = 2
    }

    public enum FullTextSearchCompareType
    {
        Smart = 0,
        InOrder = 1,
        AnyOrder = 2,
        AnyItem = 3
    }

    [TypeConverter(typeof(FunctionChildRNodeOperationConverter))]
    public enum FunctionChildRNodeOperation
    {
        None = 0,
        Empty = 1,
        NotEmpty = 2,
        Defined = 3,
        NotDefined = 4,
        CurrentUser = 5,
        NotCurrentUser = 6,
        CurrentContact = 7,
        NotCurrentContact = 8,
        CurrentWebContact = 9
    }

    [TypeConverter(typeof(LogicalOperatorTypeConverter))]
    public enum LogicalOperatorType
    {
        None = 0,
        And = 1,
        Or = 2
    }

    /// <summary>
    /// Unlike most enums here, zero is Equal, not None, so default(ParameterOperator) and an unset
    /// field both mean Equal.
    /// </summary>
    public enum ParameterOperator
    {
        Equal = 0,
        NotEqual = 1,
        LessThan = 2,
        LessThanOrEqual = 3,
        GreaterThan = 4,
        GreaterThanOrEqual = 5,
        BeginsWith = 6,
        Contains = 7,
        IsEmpty = 8,
        IsNotEmpty = 9,
        IsNull = 10,
        IsNotNull = 11,
        IsCurrentUser = 12,
        Today = 13,
        Like = 14,
        In = 15,
        NotIn = 16,
        NotBeginsWith = 17,
        NotContains = 18,
        IsNotCurrentUser = 19,
        IsCurrentContact = 20,
        IsNotCurrentContact = 21
    }

    /// <summary>
    /// Explicit, widely spaced numbers; an int cast to this type has a name only if it equals one
    /// of these three values.
    /// </summary>
    internal enum QueryBinaryVersions
    {
        None = 0,
        ElmerFudd = 1280,
        ElmerFuddUnicode = 1281,
        SednaSP2 = 1538
    }

    /// <summary>
    /// Same names and numbers as the public ConditionChildRNodeParameterType, so a numeric cast
    /// between the two maps each member to its namesake.
    /// </summary>
    internal enum QueryChildRNodeParameterType
    {
        None = 0,
        Open = 1,
        Fixed = 2,
        Default = 3,
        Optional = 4,
        OptionalWithDefault = 5
    }

    /// <summary>
    /// The serializer's reading of the same parameter-type int: User and Date prompt ("?"),
    /// Normal and List carry a stored value.
    /// </summary>
    internal enum QueryParameterType
    {
        None = 0,
        User = 1,
        Normal = 2,
        List = 3,
        Date = 4,
        ListDate = 5
    }

    /// <summary>
    /// None is zero and the five kinds run from one to five.
    /// </summary>
    internal enum QueryChildRNodeSignature
    {
        None = 0,
        Condition = 1,
        Function = 2,
        Filter = 3,
        QuickFilter = 4,
        FullTextFilter = 5
    }

    /// <summary>
    /// Contains is zero and so the default.
    /// </summary>
    public enum QuickSearchCompareType
    {
        Contains = 0,
        StartsWith = 1,
        ExactlySameValue = 2
    }
}
