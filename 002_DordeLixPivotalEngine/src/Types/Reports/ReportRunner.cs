/*
 * Runs one report, chosen by Id, against a COM system object and returns the exported bytes. A
 * caller gets a ReportRunner from Create, sets the join type, output format and parameter values,
 * then calls Run. Run builds a report context from those settings plus the given filter, opens the
 * report, exports it and then closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pivotal.Interop;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;

namespace DordeLix.Pivotal.Engine.Types.Reports
{
  public class ReportRunner
  {
    private IPrivate_System m_system;
    private Engine.Id m_reportId;
    private List<ReportParameterValue> m_reportParameterValues = new List<ReportParameterValue>();

    private ReportRunner() { }
    private ReportRunner(IRSystem system, Engine.Id reportId)
    { 
      m_system = (IPrivate_System)system;
      m_reportId = reportId;
    }
    /// <summary>
    /// Returns null if either the system or the report Id is missing. The cast in the constructor
    /// throws InvalidCastException if the system lacks the private interface.
    /// </summary>
    internal static ReportRunner Create(IRSystem system, Engine.Id reportId)
    {
      if (system == null || reportId == null)
      {
        return null;
      }
      return new ReportRunner(system, reportId);
    }

    /// <summary>
    /// Both settings keep the enum default value unless the caller sets them before Run.
    /// </summary>
    public ReportJoinType ReportJoinType { get; set; }
    public ReportOutputFormat ReportOutputFormat { get; set; }

    /// <summary>
    /// This is the live list passed to the report context in Run, so the entries added here are the
    /// ones sent.
    /// </summary>
    public IList<ReportParameterValue> ReportParameterValues 
    {
      get { return m_reportParameterValues; }
    }

    public byte[] Run(ReportFilter filterType, Engine.Id filterId, IList<object> filterParameters)
    {
      try
      {
        ReportManagerInProc reportManager = ReportManagerInProc.Create(m_system);
        ReportContext context = reportManager.CreateReportContext(m_reportId);
        object[] reportFilterParameters = null;
        // Null or empty filter parameters leave reportFilterParameters null. An object[] is reused
        // without copying, and any other list is copied with ToArray.
        if (filterParameters != null && filterParameters.Count > 0)
        {
          if (filterParameters.GetType() != typeof(object[]))
          {
            reportFilterParameters = filterParameters.ToArray();
          }
          else
          {
            reportFilterParameters = (object[])filterParameters;
          }
        }
        // This is passed by ref so the call can replace the array, and it runs even when the array
        // is null.
        Engine.Id.ConvertIdsToByteArrays(ref reportFilterParameters, false);
        // The destination is always Window, and a null filterId is passed as null instead of
        // bytes.
        context.SetContextInformation(ReportDestination.Window, filterType, ReportJoinType, 
          filterId == null ? null : filterId.ToByteArray(), reportFilterParameters, m_reportParameterValues);
        ReportInstance openedReport = null;
        byte[] reportBytes = null;
        // The finally closes an opened report even when Export throws, and it does nothing if
        // OpenReport itself failed.
        try
        {
          openedReport = reportManager.OpenReport(context);
          reportBytes = openedReport.Export(ReportOutputFormat);
        }
        finally
        {
          if (openedReport != null)
          {
            openedReport.Close();
          }
        }
        return reportBytes;
      }
      catch (System.Runtime.InteropServices.COMException exception)
      {
        // Any COMException from creating the manager or context, opening the report or exporting
        // it is rethrown as the converted exception.
        throw COMExceptionConverter.Convert(exception);
      }
    }
  }
}
