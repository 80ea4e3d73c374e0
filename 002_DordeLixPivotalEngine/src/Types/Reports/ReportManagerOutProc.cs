using System;
using System.IO;
using System.Runtime.InteropServices;

using DordeLix.Pivotal.Applications.Foundation.ServerCore;

using Pivotal.ReportManager;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;

using DordeLix.Pivotal.Engine;

namespace DordeLix.Pivotal.Engine.Types.Reports
{
    /// <summary>
    /// Represents an out-of-process instance of Report Manager.
    /// </summary>
    internal class ReportManagerOutProc : IDisposable
    {
        private bool m_disposed = false;
        private IRBaseSystem9 m_baseSystem = null;

        /// <summary>
        /// Partitioned systems bind through a COM moniker for that partition, and others get a
        /// fresh RBaseSystem. Either path throws on failure.
        /// </summary>
        private ReportManagerOutProc(string systemName)
        {
            PartitionAssistant partitionAssistant = new PartitionAssistant();
            bool partitioned = partitionAssistant.IsPartitionEnabledForSystem(systemName);

            if (partitioned)
            {
                Guid baseSystemClassId = typeof(RBaseSystemClass).GUID;
                object baseSystem = Marshal.BindToMoniker(partitionAssistant.GetMonikerDisplayName(systemName, ref baseSystemClassId));
                m_baseSystem = (IRBaseSystem9)baseSystem;
            }
            else
            {
                m_baseSystem = (IRBaseSystem9)new RBaseSystem();
            }
        }

        public static ReportManagerOutProc Create(string systemName)
        {
            // Will throw exceptions upon error.
            return new ReportManagerOutProc(systemName);
        }

        public ReportContext CreateReportContext(string systemName, string userName, string password, string loginType, string timeZone, string reportId)
        {
            // This is only null after Dispose. It returns null rather than throwing.
            if (m_baseSystem == null)
            {
                return null;
            }
            else
            {
                return ReportContext.Create(m_baseSystem.CreateReportContext2(systemName, userName, password, loginType, timeZone, reportId));
            }
        }

        public ReportInstance OpenReport(ReportContext reportContext)
        {
            ReportInstance reportInstance = null;

            if (reportContext != null)
            {
                reportInstance = new ReportInstance();

                // The out-of-process path always loads from the stored definition bytes.
                Byte[] report = (byte[])reportContext.IRReportContext.private_ReportDefinition;

                File.WriteAllBytes(reportInstance.ReportFile, report);

                // Store it locally.
                // Use the LoadReport() method not LoadVersionedReport() like work flows do.
                // Versioned reports do not yet support the Form Designer

                PivotalReportManager.LoadReport(reportInstance, reportInstance.ReportFile, reportContext.IRReportContext.private_GetReportContextInterface(false));
                // Parameters and formulas must follow LoadReport, since they are applied to the
                // loaded report.
                PivotalReportManager.SetCrystalParameters(reportInstance, reportContext.IRReportContext);
                PivotalReportManager.SetStandardFormulas(reportInstance, reportContext.IRReportContext);

                reportInstance.ReportTitle = reportContext.IRReportContext.private_ReportDisplayName;

                // Delete the temp file.
                try
                {
                    // Only the temp copy is removed. An IOException leaves the file behind and is
                    // ignored.
                    File.Delete(reportInstance.ReportFile);
                }
                catch (IOException)
                {
                    /* Eat it. */
                }
                
                // And return the local instance.
            }
            return reportInstance;
        }

        #region IDisposable Members

        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the unmanaged resources used by this instance and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        private void Dispose(bool disposing)
        {
            // A repeated Dispose does nothing. The COM reference is released only once.
            if (!m_disposed)
            {
                if (disposing)
                {
                    if (m_baseSystem != null)
                    {
                        // The COM object is released right away instead of waiting for the
                        // finalizer. After this, CreateReportContext returns null.
                        if (Marshal.IsComObject(m_baseSystem)) Marshal.ReleaseComObject(m_baseSystem);
                        m_baseSystem = null;
                    }
                }

                // Clean up any memory used.
                m_disposed = true;
            }
        }
        #endregion
    }
}
