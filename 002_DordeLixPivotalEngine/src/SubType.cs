namespace DordeLix.Pivotal.Engine
{
    /// <summary>The data attribute of a column (its sub type), e.g. an e-mail or fax number.</summary>
    public enum SubType
    {
        Mail = 1,
        Fax = 2
    }
}
