/*
 * Holds the factory delegates that rebuild formula nodes from a binary stream, in three read-only
 * lists: plain nodes, operators and functions. The static constructor fills each list once from a
 * fixed array, so a delegate's position never changes while the process runs. Each node's Write
 * emits a uint node-type tag and then its payload, but its CreateNode reads only the payload: a
 * column Id of Id.IdLength bytes for ConvertToChoiceNode and FormatDiscNode, an Int32 operand type
 * for TypedNullNode, nothing for the convert and UTC nodes. The tag is therefore consumed by
 * whatever picks the delegate. The reserved-slot comment ties positions to node types, so
 * inserting, removing or reordering an entry shifts every later one.
 */
namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    using System.Collections.Generic;

    /// <summary>
    /// Formula factory class containing methods to create formula nodes and available formula nodes.
    /// </summary>
    internal static class FormulaNodeDelegates
    {
        #region public properties
        /// <summary>
        /// All non-function (non-operator) factory delegates
        /// </summary>
        internal static IList<CreateNode> Create { get; private set; }

        /// <summary>
        /// All operator factory delegates
        /// </summary>
        internal static IList<CreateNode> CreateOperator { get; private set; }

        /// <summary>
        /// All function factory delegates
        /// </summary>
        internal static IList<CreateNode> CreateFunction { get; private set; } 
        #endregion

        #region constructors
        /// <summary>
        /// Static constructor to define the create node list
        /// </summary>
        static FormulaNodeDelegates()
        {
            // non-function node create methods
            CreateNode[] createNonFunctionNodes = new CreateNode[]
                {
                    NullNode.CreateNode,
                    FixedStringNode.CreateNode,
                    NumberNode.CreateNode,
                    DateNode.CreateNode,
                    TimeNode.CreateNode,
                    StringNode.CreateNode,
                    AgentColumnRefNode.CreateNode,
                    VariableNode.CreateNode,
                    ExpressionNode.CreateNode,
                    PropertyNode.CreateNode,
                    OperatorNode.CreateNode,
                    IntegerNode.CreateNode,
                    BooleanNode.CreateNode,
                    TimestampNode.CreateNode,
                    UnaryPrefixOperatorNode.CreateNode,
                    UnaryPostfixOperatorNode.CreateNode,
                    FunctionNode.CreateNode,
                    ForeignKeyColumnRefNode.CreateNode,
                    RangeColumnRefNode.CreateNode,
                    ColumnRefNode.CreateNode,
                    LeftParenthesisNode.CreateNode,
                    RightParenthesisNode.CreateNode,
                    CommaNode.CreateNode,
                    TableIdNode.CreateNode,
                    ColumnIdNode.CreateNode,
                    NullValueNode.CreateNode,
                    IdNode.CreateNode,
                    CurrencyNode.CreateNode,
                    DropDownChoiceNode.CreateNode,
                    BinaryNode.CreateNode,
                    FileNode.CreateNode,
                    WorkflowVariableNode.CreateNode,
                    //Warning: Eight node types are reserved and not used, hence the nulls
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    TrackColumnNode.CreateNode,
                    ForeignKeyColumnRef2Node.CreateNode,
                    // format node 
                    ConvertChoiceNode.CreateNode,
                    FormatSpecialNode.CreateNode,
                    ConvertToChoiceNode.CreateNode,
                    FormatDiscNode.CreateNode,
                    UtcDateNode.CreateNode,
                    UtcTimeNode.CreateNode,
                    TypedNullNode.CreateNode,
                    ConvertFloatNode.CreateNode,
                    ConvertCurrencyNode.CreateNode
                };

            // operator create methods
            CreateNode[] createOperatorNodes = new CreateNode[]
                { NullOperatorNode.CreateNode,
                    GreaterThanOperatorNode.CreateNode,
                    GreaterThanOrEqualOperatorNode.CreateNode,
                    EqualOperatorNode.CreateNode,
                    LessThanOrEqualOperatorNode.CreateNode,
                    LessThanOperatorNode.CreateNode,
                    NotEqualOperatorNode.CreateNode,
                    ContainsOperatorNode.CreateNode,
                    AndOperatorNode.CreateNode,
                    OrOperatorNode.CreateNode,
                    NotOperatorNode.CreateNode,
                    PlusOperatorNode.CreateNode,
                    MinusOperatorNode.CreateNode,
                    TimesOperatorNode.CreateNode,
                    DivideOperatorNode.CreateNode,
                    UnaryMinusOperatorNode.CreateNode
            };

            // function node create methods
            CreateNode[] createFunctionNodes = new CreateNode[]
                { NullFunctionNode.CreateNode,
                    SumFunctionNode.CreateNode,
                    ParenthesesFunctionNode.CreateNode,
                    TodayFunctionNode.CreateNode,
                    NowFunctionNode.CreateNode,
                    DateFunctionNode.CreateNode,
                    DayFunctionNode.CreateNode,
                    MonthFunctionNode.CreateNode,
                    YearFunctionNode.CreateNode,
                    DayOfWeekFunctionNode.CreateNode,
                    TimeFunctionNode.CreateNode,
                    HourFunctionNode.CreateNode,
                    MinuteFunctionNode.CreateNode,
                    SecondFunctionNode.CreateNode,
                    WorkingDaysFunctionNode.CreateNode,
                    AddWorkingDaysFunctionNode.CreateNode,
                    LengthFunctionNode.CreateNode,
                    LeftFunctionNode.CreateNode,
                    RightFunctionNode.CreateNode,
                    MidFunctionNode.CreateNode,
                    TrimFunctionNode.CreateNode,
                    ValueFunctionNode.CreateNode,
                    SearchFunctionNode.CreateNode,
                    LowerFunctionNode.CreateNode,
                    UpperFunctionNode.CreateNode,
                    ReplaceFunctionNode.CreateNode,
                    IfFunctionNode.CreateNode,
                    NotFunctionNode.CreateNode,
                    AbsFunctionNode.CreateNode,
                    TruncateFunctionNode.CreateNode,
                    RoundFunctionNode.CreateNode,
                    SqlSumFunctionNode.CreateNode,
                    CurrentUserRefFunctionNode.CreateNode,
                    CurrentUserIdFunctionNode.CreateNode,
                    CurrentUserNameFunctionNode.CreateNode,
                    CountFunctionNode.CreateNode,
                    AverageFunctionNode.CreateNode,
                    MaxFunctionNode.CreateNode,
                    MinFunctionNode.CreateNode,
                    DayOfYearFunctionNode.CreateNode,
                    SqlFindFunctionNode.CreateNode,
                    SqlIndexFunctionNode.CreateNode,
                    ByteLengthFunctionNode.CreateNode,
                    IsAlphaFunctionNode.CreateNode,
                    IsNumericFunctionNode.CreateNode,
                    IsAlphaNumericFunctionNode.CreateNode,
                    ShortDateFunctionNode.CreateNode,
                    LongDateFunctionNode.CreateNode,
                    WarekiNameFunctionNode.CreateNode,
                    WarekiYearFunctionNode.CreateNode,
                    HanToZenFunctionNode.CreateNode,
                    ZenToHanFunctionNode.CreateNode,
                    HiraToKataFunctionNode.CreateNode,
                    KataToHiraFunctionNode.CreateNode,
                    IsKanaFunctionNode.CreateNode,
                    IsZenKanaFunctionNode.CreateNode,
                    IsZenHiraFunctionNode.CreateNode,
                    IsHalfAlNumKanaFunctionNode.CreateNode,
                    IsZenFunctionNode.CreateNode,
                    ProperCaseFunctionNode.CreateNode,
                    RemainderFunctionNode.CreateNode,
                    ReplaceAllFunctionNode.CreateNode,
                    FormatFunctionNode.CreateNode,
                    SoundexFunctionNode.CreateNode,
                    UserInGroupFunctionNode.CreateNode,
                    RoundToFunctionNode.CreateNode,
                    NowGmtFunctionNode.CreateNode,
                    LocalizeStringFunctionNode.CreateNode };

            // ReadOnlyCollection wraps the array rather than copying it. The array is local to
            // this constructor, so nothing can change it afterwards, and a caller that tries to
            // add or set an item through the IList interface gets NotSupportedException. The eight
            // null entries remain in the list, so a lookup that lands on a reserved slot gets
            // null, and invoking that throws NullReferenceException. The format nodes come after
            // those slots, so a new plain node appended at the end keeps every existing position.
            Create = new System.Collections.ObjectModel.ReadOnlyCollection<CreateNode>(createNonFunctionNodes);
            // Operator factories are kept in their own list, starting with NullOperatorNode, so
            // one position can name a different delegate here than in Create or CreateFunction.
            // The caller decides which list to index. Appending keeps earlier positions, but
            // inserting in the middle moves every operator after it.
            CreateOperator = new System.Collections.ObjectModel.ReadOnlyCollection<CreateNode>(createOperatorNodes);
            // Function factories, NullFunctionNode first. ConvertFloatNode, ConvertCurrencyNode
            // and the other format and conversion nodes are not here; they sit at the end of
            // Create, after TrackColumnNode and ForeignKeyColumnRef2Node. A function appended here
            // therefore moves no existing function. As with the other two lists, the delegates in
            // this array are shared by every reader for the life of the process.
            CreateFunction = new System.Collections.ObjectModel.ReadOnlyCollection<CreateNode>(createFunctionNodes);
        }
        #endregion
    }
}
