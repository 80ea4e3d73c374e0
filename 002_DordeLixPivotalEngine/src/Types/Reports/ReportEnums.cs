/*
 * Report definition, destination, filter and output codes, each numbered from zero without gaps.
 * Internal, Prompt, AllRows and Pdf are the zero defaults.
 */
namespace DordeLix.Pivotal.Engine.Types.Reports
{
    public enum ReportDefinitionType
    {
        Internal = 0,
        External = 1
    }

    public enum ReportDestination
    {
        Prompt = 0,
        Window = 1,
        DefaultPrinter = 2,
        Printer = 3
    }

    public enum ReportFilter
    {
        AllRows = 0,
        QueryResult = 1,
        StaticList = 2,
        Prompt = 3,
        SingleRow = 4,
        Search = 5
    }

    public enum ReportOutputFormat
    {
        Pdf = 0,
        Html = 1,
        Xml = 2,
        Word = 3,
        Excel = 4,
        CrystalReport = 5,
        Rtf = 6,
        EditableRtf = 7,
        ExcelRecord = 8,
        Text = 9,
        TabSeparatedText = 10,
        ExcelWorkbook = 11
    }
}
