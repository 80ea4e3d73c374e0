/*
 * Mail merge body, destination, filter, join and output codes. MailMergeOutputFormat has no member
 * numbered 4, so casting 4 gives an unnamed value.
 */
namespace DordeLix.Pivotal.Engine.Types.MailMerges
{
    public enum MailMergeBodyFormat
    {
        Text = 0,
        Html = 1
    }

    public enum MailMergeDestination
    {
        Printer = 0,
        Fax = 1,
        Mail = 2,
        LogOnly = 3,
        WordDocument = 4,
        TextDocument = 5,
        BinaryDocument = 6
    }

    public enum MailMergeFilterType
    {
        None = 0,
        StaticList = 1,
        Search = 2,
        SingleRow = 3
    }

    public enum MailMergeJoinType
    {
        Inner = 0,
        Outer = 1
    }

    public enum MailMergeOutputFormat
    {
        None = 0,
        Word = 1,
        Doc = 2,
        Docx = 3,
        Pdf = 5,
        Text = 6
    }
}
