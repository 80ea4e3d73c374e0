// Stands in for the report renderer (Pivotal.ReportManager, the product's Crystal Reports wrapper): its export formats.
namespace Pivotal.ReportManager
{
    public enum PivotalReportExportFormat
    {
        CrystalReport,
        RTF,
        Word,
        Excel,
        PDF,
        HTML,
        ExcelRecord,
        EditableRTF,
        Text,
        TabSeparatedText,
        XML,
        ExcelWorkbook
    }
}
