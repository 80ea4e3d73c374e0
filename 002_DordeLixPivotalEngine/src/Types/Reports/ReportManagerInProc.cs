/*
 * Opens reports through an in-process system object. Create wraps an IRSystem, CreateReportContext
 * looks a report up by its Id and asks the system for a context, and OpenReport turns that context
 * into a loaded ReportInstance. The calls go in that order. Each step returns null when given
 * null, so a missing system, id or context yields a null result rather than an exception.
 */
using System.IO;
using Pivotal.ReportManager;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;

using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.Searches;

namespace DordeLix.Pivotal.Engine.Types.Reports
{
    /// <summary>
    /// Represents an in-process instance of Report Manager.
    /// </summary>
    internal class ReportManagerInProc
    {
        /// <summary>
        /// Cast once in the constructor, so an IRSystem that does not implement IPrivate_System
        /// fails in Create rather than later.
        /// </summary>
        private IPrivate_System m_system = null;

        private ReportManagerInProc()
        {
            /* Do nothing */
        }

        private ReportManagerInProc(IRSystem system)
        {
            m_system = (IPrivate_System)system;
        }

        public static ReportManagerInProc Create(IRSystem system)
        {
            if (system == null)
            {
                return null;
            }

            return new ReportManagerInProc(system);
        }

        public ReportContext CreateReportContext(Id reportId)
        {
            if (reportId == null)
            {
                return null;
            }

            // The Id's byte array indexes the Reports collection. The report found there is passed
            // to CreateReportContext2, and the result is wrapped.
            return ReportContext.Create(m_system.CreateReportContext2(m_system.Reports[reportId.ToByteArray()]));
        }

        public ReportInstance OpenReport(ReportContext reportContext)
        {
            ReportInstance reportInstance = null;

            if (reportContext != null)
            {
                reportInstance = new ReportInstance();

                string reportFileName;

                // Internal reports carry their definition bytes in the context, and these are
                // written to the instance's temp file. External reports are loaded straight from
                // the file name the context gives.
                if (reportContext.IRReportContext.IsInternal)
                {
                    // Store the definition locally.
                    byte[] report = (byte[])reportContext.IRReportContext.private_ReportDefinition;

                    File.WriteAllBytes(reportInstance.ReportFile, report);
                    reportFileName = reportInstance.ReportFile;
                }
                else
                {
                    reportFileName = reportContext.IRReportContext.private_FileName;
                }

                // The report is loaded before its Crystal parameters and standard formulas are set
                // on the same instance, and the title is copied last.
                PivotalReportManager.LoadReport(reportInstance, reportFileName, reportContext.IRReportContext.private_GetReportContextInterface(true));
                PivotalReportManager.SetCrystalParameters(reportInstance, reportContext.IRReportContext);
                PivotalReportManager.SetStandardFormulas(reportInstance, reportContext.IRReportContext);

                reportInstance.ReportTitle = reportContext.IRReportContext.private_ReportDisplayName;

                // Delete the report file.
                try
                {
                    // Only the locally written definition of an internal report is deleted; an
                    // external report's own file is kept. IO errors are ignored, so a locked file
                    // stays in place.
                    if (reportContext.IRReportContext.IsInternal)
                    {
                        File.Delete(reportFileName);
                    }
                }
                catch (IOException)
                {
                    /* Eat it. */
                }
            }
            return reportInstance;
        }
    }
}
