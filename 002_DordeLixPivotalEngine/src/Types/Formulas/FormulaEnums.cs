/*
 * Defines the codes that describe formulas: node kinds, function kinds and operator kinds as
 * 32-bit unsigned enums, and operand data types as an int enum. The CreateNode delegate types a
 * factory that builds a FormulaNode from a BinaryReader. Because every number is explicit, source
 * order does not affect values, but changing a number changes the meaning of any code already
 * expressed in it. Casting a number with no member, such as 35 to FormulaNodeType, gives an
 * unnamed value that a switch sends to its default branch.
 */
using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;

using Pivotal.Interop.Com;

using Pivotal.Private.Core;
using Pivotal.Private.Common;

using DordeLix.Pivotal.Engine ;
using DordeLix.Pivotal.Engine.Common ;
using DordeLix.Pivotal.Engine.Types;
using DordeLix.Pivotal.Engine.Types.Database ;


namespace DordeLix.Pivotal.Engine.Types.Formulas
{
    /// <summary>
    /// Matches any method that takes a BinaryReader and returns a FormulaNode, so node builders can
    /// be stored and called through one type.
    /// </summary>
    internal delegate FormulaNode CreateNode(BinaryReader reader);

    /// <summary>
    /// uint-based, so a value read with BinaryReader.ReadUInt32 can be cast straight to this type;
    /// the same holds for the node and operator enums.
    /// </summary>
    internal enum FormulaFunctionType : uint
    {
        Null = 0,
        Sum = 1,
        Parentheses = 2,
        Today = 3,
        Now = 4,
        Date = 5,
        Day = 6,
        Month = 7,
        Year = 8,
        DayOfWeek = 9,
        Time = 10,
        Hour = 11,
        Minute = 12,
        Second = 13,
        WorkingDays = 14,
        AddWorkingDays = 15,
        Length = 16,
        Left = 17,
        Right = 18,
        Mid = 19,
        Trim = 20,
        Value = 21,
        Search = 22,
        Lower = 23,
        Upper = 24,
        Replace = 25,
        If = 26,
        Not = 27,
        Abs = 28,
        Truncate = 29,
        Round = 30,
        SqlSum = 31,
        CurrentUserRef = 32,
        CurrentUserId = 33,
        CurrentUserName = 34,
        Count = 35,
        Average = 36,
        Max = 37,
        Min = 38,
        DayOfYear = 39,
        SqlFind = 40,
        SqlIndex = 41,
        ByteLength = 42,
        IsAlpha = 43,
        IsNumeric = 44,
        IsAlphaNumeric = 45,
        ShortDate = 46,
        LongDate = 47,
        WarekiName = 48,
        WarekiYear = 49,
        HanToZen = 50,
        ZenToHan = 51,
        HiraToKata = 52,
        KataToHira = 53,
        IsKana = 54,
        IsZenKana = 55,
        IsZenHira = 56,
        IsHalfAlNumKana = 57,
        IsZen = 58,
        ProperCase = 59,
        Remainder = 60,
        ReplaceAll = 61,
        Format = 62,
        Soundex = 63,
        UserInGroup = 64,
        RoundTo = 65,
        NowGmt = 66,
        LocalizeString = 67
    }

    internal enum FormulaNodeType : uint
    {
        Null = 0,
        FixedString = 1,
        Number = 2,
        Date = 3,
        Time = 4,
        String = 5,
        AgentColumnRef = 6,
        Variable = 7,
        Expression = 8,
        Property = 9,
        Operator = 10,
        Integer = 11,
        Boolean = 12,
        Timestamp = 13,
        UnaryPrefixOperator = 14,
        UnaryPostfixOperator = 15,
        Function = 16,
        ForeignKeyColumnRef = 17,
        RangeColumnRef = 18,
        ColumnRef = 19,
        LeftParenthesis = 20,
        RightParenthesis = 21,
        Comma = 22,
        TableId = 23,
        ColumnId = 24,
        NullValue = 25,
        Id = 26,
        Currency = 27,
        DropDownChoice = 28,
        Binary = 29,
        File = 30,
        WorkflowVariable = 31,
        /// <summary>
        /// Numbering resumes at 40 after WorkflowVariable at 31; 32 to 39 have no names.
        /// </summary>
        TrackColumn = 40,
        ForeignKeyColumnRef2 = 41,
        ConvertChoice = 42,
        FormatSpecial = 43,
        ConvertToChoice = 44,
        FormatDisc = 45,
        UTCDate = 46,
        UTCTime = 47,
        TypedNull = 48,
        ConvertFloat = 49,
        ConvertCurrency = 50
    }

    /// <summary>
    /// int-based, unlike its siblings. Text is zero and therefore the default, and NoType sits
    /// apart at 0xFF, which is 255.
    /// </summary>
    internal enum FormulaOperandType
    {
        Text = 0,
        Memo = 1,
        Integer = 2,
        Id = 3,
        Currency = 4,
        Double = 5,
        Boolean = 6,
        Date = 7,
        Time = 8,
        DateTime = 9,
        Choice = 10,
        Combo = 11,
        Graphic = 12,
        Binary = 13,
        Logical = 14,
        Null = 15,
        NoType = 0xFF
    }

    /// <summary>
    /// Not is 10 here and 27 in FormulaFunctionType; the two enums are separate numberings.
    /// </summary>
    internal enum FormulaOperatorType : uint
    {
        Null = 0,
        GreaterThan = 1,
        GreaterThanOrEqual = 2,
        Equal = 3,
        LessThanOrEqual = 4,
        LessThan = 5,
        NotEqual = 6,
        Contains = 7,
        And = 8,
        Or = 9,
        Not = 10,
        Plus = 11,
        Minus = 12,
        Times = 13,
        Divide = 14,
        UnaryMinus = 15
    }
}
