/*
 * Wraps a PivotalReport that the report managers load and fill in. It adds a temp file path for
 * the report definition, a display title, and export by the engine's own output-format enum. The
 * constructor creates the temp file at once; a manager writes the definition there, loads it and
 * then tries to delete it. Export maps each ReportOutputFormat value to a
 * PivotalReportExportFormat value and passes the result to the base class.
 */
using System.ComponentModel;
using System.IO;


using Pivotal.ReportManager;
using Pivotal.Interop.Com;
using Pivotal.Private.Core;

namespace DordeLix.Pivotal.Engine.Types.Reports
{
    /// <summary>
    /// Handles report output.
    /// </summary>
    internal class ReportInstance : PivotalReport
    {
        private string m_reportFile = null;
        private string m_reportTitle = null;

        public ReportInstance()
        {
            // Path.GetTempFileName creates an empty, uniquely named file on disk and returns its
            // path, so ReportFile names an existing file from construction onward.
            m_reportFile = Path.GetTempFileName();
        }

        internal string ReportFile
        {
            get
            {
                return m_reportFile;
            }
        }

        /// <summary>
        /// Null until a report manager copies the context's display name here after loading.
        /// </summary>
        internal string ReportTitle
        {
            get
            {
                return m_reportTitle;
            }

            set
            {
                m_reportTitle = value;
            }
        }

        /// <summary>
        /// The format is converted first, so an undefined enum value throws
        /// InvalidEnumArgumentException before the base export runs.
        /// </summary>
        public byte[] Export(ReportOutputFormat outputFormat)
        {
            return base.Export(GetExportFormatType(outputFormat));
        }

        /// <summary>
        /// Declared with new, so it hides the base Close rather than overriding it. A caller
        /// holding a PivotalReport reference calls the base method directly, which has the same
        /// effect here because this method only forwards.
        /// </summary>
        public new void Close()
        {
            base.Close();
        }

        private static PivotalReportExportFormat GetExportFormatType(ReportOutputFormat format)
        {
            switch (format)
            {
                    case ReportOutputFormat.CrystalReport:
                    {
                        return PivotalReportExportFormat.CrystalReport;
                    }

                    case ReportOutputFormat.Excel:
                    {
                        return PivotalReportExportFormat.Excel;
                    }

                    case ReportOutputFormat.Html:
                    {
                        return PivotalReportExportFormat.HTML;
                    }

                    case ReportOutputFormat.Pdf:
                    {
                        return PivotalReportExportFormat.PDF;
                    }

                    case ReportOutputFormat.Word:
                    {
                        return PivotalReportExportFormat.Word;
                    }

                    case ReportOutputFormat.Xml:
                    {
                        return PivotalReportExportFormat.XML;
                    }

                    case ReportOutputFormat.Rtf:
                    {
                        return PivotalReportExportFormat.RTF;
                    }

                    case ReportOutputFormat.EditableRtf:
                    {
                        return PivotalReportExportFormat.EditableRTF;
                    }

                    case ReportOutputFormat.ExcelRecord:
                    {
                        return PivotalReportExportFormat.ExcelRecord;
                    }

                    case ReportOutputFormat.Text:
                    {
                        return PivotalReportExportFormat.Text;
                    }

                    case ReportOutputFormat.TabSeparatedText:
                    {
                        return PivotalReportExportFormat.TabSeparatedText;
                    }

                    case ReportOutputFormat.ExcelWorkbook:
                    {
                        return PivotalReportExportFormat.ExcelWorkbook;
                    }

                    default:
                        // Any value outside the twelve cases, such as an integer cast to the enum,
                        // is reported with its numeric value and enum type.
                        throw new InvalidEnumArgumentException("format", (int)format, typeof(ReportOutputFormat));
            }
        }
    }
}
