namespace DordeLix.Pivotal.Engine
{
    /// <summary>
    /// The base type of a column. Values 0 to 13 follow FormulaOperandType (FormulaContext casts
    /// one to the other); the other names the files use are aliases of the same values.
    /// </summary>
    public enum BaseType
    {
        String = 0,
        Char = String,
        Character = String,
        FixedStDbString = String,
        BaseType_Text = String,
        Memo = 1,
        CharMemo = Memo,
        Document = Memo,
        Integer = 2,
        Int = Integer,
        Id = 3,
        Identifier = Id,
        Currency = 4,
        Money = Currency,
        BaseType_Currency = Currency,
        Double = 5,
        BaseType_Real = Double,
        Boolean = 6,
        Bool = Boolean,
        BaseType_Boolean = Boolean,
        Date = 7,
        BaseType_Date = Date,
        Time = 8,
        BaseType_Time = Time,
        DateTime = 9,
        BaseType_DateTime = DateTime,
        Choice = 10,
        Combo = 11,
        Graphic = 12,
        Binary = 13,
        BinaryData = Binary,
        Blob = Binary,
        Text = 14,
        VariableStDbString = Text,
        CharLong16 = Text,
        Link = 15,
        Float = 16,
        Number = Float,
        Decimal = 17,
        Long = 18,
        Short = 19,
        Byte = 20,
        AutoInc = 21,
        Timestamp = 22,
        Unknown = 0xFF
    }
}
