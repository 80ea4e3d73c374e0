/*
 * Static helpers that prepare report requests. They build a fixed-width text encoding of the local
 * Windows time zone through a P/Invoke call, and turn report or search parameter collections into
 * the compact text that ReportParameterAccumulator produces. They also serialize search criteria
 * through the COM object behind them, and choose the relative report-viewer URI from the server
 * version. Each parameter serializer writes an Int32 count and then one entry per item into a
 * fresh accumulator, whose Serialize call deflates the bytes and hex-encodes them. The members
 * keep no shared state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Security;
using System.Runtime.InteropServices;

using Pivotal.Interop.Com;
using Pivotal.Private.Common;

using DordeLix.Pivotal.Engine;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Types.Searches;

namespace DordeLix.Pivotal.Engine.Types.Reports
{
    /// <summary>
    /// Helper class for ReportManager
    /// </summary>
    public static class ReportHelper
    {
        /// <summary>
        /// Native declarations are kept in a nested class. The attribute skips the runtime's
        /// per-call stack walk for the unmanaged code permission.
        /// </summary>
        [SuppressUnmanagedCodeSecurity()]
        private static class SafeNativeMethods
        {
            /// <summary>
            /// SetLastError lets the TimeZoneString getter turn the Win32 error into an exception
            /// through Marshal.GetHRForLastWin32Error when the call fails.
            /// </summary>
            [DllImport("kernel32.dll", EntryPoint = "GetTimeZoneInformation", SetLastError = true)]
            internal static extern int GetTimeZoneInformation(out TimeZoneInformation timeZone);
        }

        /// <summary>
        /// Eight sequential 16-bit fields, so the struct lines up with the Win32 SYSTEMTIME record
        /// that GetTimeZoneInformation fills in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SystemTime
        {
            internal short wYear;
            internal short wMonth;
            internal short wDayOfWeek;
            internal short wDay;
            internal short wHour;
            internal short wMinute;
            internal short wSecond;
            internal short wMilliseconds;
        }

        /// <summary>
        /// Mirrors the Win32 TIME_ZONE_INFORMATION record field by field, so the field order must
        /// not change. With the Unicode charset, each ByValTStr name is marshalled as an inline
        /// buffer of 32 UTF-16 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TimeZoneInformation
        {
            /// <summary>
            /// Minutes added to local time to get UTC, as reported by Windows. For example, a zone
            /// five hours behind UTC has a bias of 300.
            /// </summary>
            internal int bias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] internal string standardName;
            internal SystemTime standardDate;
            internal int standardBias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] internal string dayLightName;
            internal SystemTime dayLightDate;
            internal int dayLightBias;
        }

        #region External String Methods

        /// <summary>
        /// Returns a local Time Zone.
        /// </summary>
        /// <returns>An encoded Time Zone string.</returns>
        public static string TimeZoneString
        {
            get
            {
                TimeZoneInformation timeZoneInformation;

                // Failure comes back as a negative value when the result is read as an int, so
                // only that case raises an exception. The zone-type codes returned on success are
                // ignored.
                if (SafeNativeMethods.GetTimeZoneInformation(out timeZoneInformation) < 0)
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }

                // Concatenates fixed-width fields with no separators: bias (6 characters),
                // daylight bias and year (4 each), then daylight month, day, weekday, hour and
                // minute (2 each), then the same fields for standard time, 42 characters in all.
                // Each negative format has one digit fewer to make room for the minus sign, so
                // values that fit keep the same width: bias 300 gives 000300, and a daylight bias
                // of -60 gives -060. Seconds, milliseconds and zone names are left out.
                return timeZoneInformation.bias.ToString("000000;-00000", CultureInfo.InvariantCulture)
                                      + timeZoneInformation.dayLightBias.ToString("0000;-000", CultureInfo.InvariantCulture)
                                      + timeZoneInformation.dayLightDate.wYear.ToString("0000;-000", CultureInfo.InvariantCulture)
                                      + timeZoneInformation.dayLightDate.wMonth.ToString("00;-0", CultureInfo.InvariantCulture)
                                      + timeZoneInformation.dayLightDate.wDay.ToString("00;-0", CultureInfo.InvariantCulture)
                                      + timeZoneInformation.dayLightDate.wDayOfWeek.ToString("00;-0", CultureInfo.InvariantCulture)
                                      + timeZoneInformation.dayLightDate.wHour.ToString("00;-0", CultureInfo.InvariantCulture)
                                      + timeZoneInformation.dayLightDate.wMinute.ToString("00;-0", CultureInfo.InvariantCulture)
                                      + timeZoneInformation.standardBias.ToString("0000;-000", CultureInfo.InvariantCulture)
                                      + timeZoneInformation.standardDate.wYear.ToString("0000;-000", CultureInfo.InvariantCulture)
                                      + timeZoneInformation.standardDate.wMonth.ToString("00;-0", CultureInfo.InvariantCulture)
                                      + timeZoneInformation.standardDate.wDay.ToString("00;-0", CultureInfo.InvariantCulture)
                                      + timeZoneInformation.standardDate.wDayOfWeek.ToString("00;-0", CultureInfo.InvariantCulture)
                                      + timeZoneInformation.standardDate.wHour.ToString("00;-0", CultureInfo.InvariantCulture)
                                      + timeZoneInformation.standardDate.wMinute.ToString("00;-0", CultureInfo.InvariantCulture);
            }
        }

        // Serialize the CR parameters into the 6.2-style string.
        public static string SerializeCrystalParameters(ICollection<ReportParameterValue> parameters)
        {
            #region Pre-Conditions
            // A null collection is rejected, but an empty one is still serialized, as just a count
            // of zero.
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            #endregion

            // The using block disposes the accumulator's memory buffer even when a parameter's
            // WriteToStream throws.
            using (ReportParameterAccumulator serializer = new ReportParameterAccumulator())
            {
                // The parameter count.
                serializer.Write(parameters.Count);

                foreach (ReportParameterValue parameter in parameters)
                {
                    // Each value writes its own fields into the shared accumulator after the
                    // count, so a reader can loop count times.
                    parameter.WriteToStream(serializer);
                }

                // Serialize must run inside the using block, because disposing closes the buffer
                // it deflates and hex-encodes.
                return serializer.Serialize();
            }
        }

        // Serialize the Search parameters into the same format as a CR parameter.
        public static string SerializeSearchParameters(ICollection<object> parameters)
        {
            #region Pre-Conditions
            if (parameters == null)
            {
                throw new ArgumentNullException("parameters");
            }
            #endregion
            using (ReportParameterAccumulator serializer = new ReportParameterAccumulator())
            {
                // The parameter count.
                serializer.Write(parameters.Count);
                foreach (object parameter in parameters)
                {
                    // Each item is written as a tagged variant, and null becomes a null tag. A
                    // type the accumulator has no case for, such as a long or a decimal, throws
                    // InvalidDataException, so nothing is returned.
                    serializer.WriteAsVariant(parameter);
                }
                return serializer.Serialize();
            }
        }

        // Serialize the Search parameters into a compact format.
        public static string SerializeSearchCriteria(SearchCriteria criteria)
        {
            #region Pre-Conditions
            if (criteria == null)
            {
                throw new ArgumentNullException("criteria");
            }
            #endregion
            // The managed criteria are pushed to the COM object before Serialize runs; in the
            // reverse order, the serialized text would not include recent managed edits.
            try
            {
                // Commit any pre-existing changes.
                criteria.DumpToUnmanaged();

                // If the COM object lacks IRSearchCriteria4, the cast throws InvalidCastException
                // rather than a COMException, so the catch below does not convert it.
                return ((IRSearchCriteria4)criteria.IRSearchCriteria).Serialize();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // COM failures from either call are rethrown as whatever
                // COMExceptionConverter.Convert returns.
                throw COMExceptionConverter.Convert(ex);
            }
        }
        #endregion

        /// <summary>
        /// Get the URI for the report-viewer.
        /// </summary>
        public static Uri GetReportingUri(SystemInformation systemInformation)
        {
            // Stays 0 for null or for any other SystemInformation subtype, which selects the .asp
            // viewer below.
            int serverVersion = 0;

            // We only know how to interpret certain sub-classes.
            if (typeof(global::Pivotal.Private.Client.ClientSystemInformation).IsInstanceOfType(systemInformation))
            {
                serverVersion = (int)((global::Pivotal.Private.Client.ClientSystemInformation)systemInformation).IRSysClnt.ServerVersion;
            }
            else if (typeof(global::Pivotal.Private.Server.ServerSystemInformation).IsInstanceOfType(systemInformation))
            {
                // For example, a reported version of 608 or higher yields report_display.aspx,
                // while 607 or 0 yields report_display.asp. Both URIs are relative and need a base
                // address to become absolute.
                serverVersion = (int)((global::Pivotal.Private.Server.ServerSystemInformation)systemInformation).IRSystem.private_ServerVersion;
            }

            // The 6.1 reporting viewer formerly came with the Marquee framework. 6.3 came with Side panel and
            // the report_display.aspx. We also started changing GlobalRuntime.asp to its .aspx counterpart.
            if (serverVersion >= 608) 
                return new Uri("/ePower/reporting/report_display.aspx", UriKind.Relative);
            else
                return new Uri("/ePower/reporting/report_display.asp", UriKind.Relative);
        }
    }
}
