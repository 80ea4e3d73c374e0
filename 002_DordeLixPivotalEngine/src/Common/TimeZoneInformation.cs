using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;

using Pivotal.Core;

namespace DordeLix.Pivotal.Engine.Common
{
     /// <summary>
     /// Holds time zone data only as the 42-character Tzi string; every factory builds that string,
     /// so Tzi and IsUtc never see any other form.
     /// </summary>
     public class TimeZoneInformation
    {
        private string m_tzi = null;

        /// <summary>
        /// Private so that instances come only from the factories and Local or Utc, each of which
        /// sets m_tzi.
        /// </summary>
        private TimeZoneInformation()
        {
        }

        /// <summary>
        /// Creates a TimeZoneInformation instance from a time zone name in the Windows registry.
        /// </summary>
        /// <param name="timeZoneName"> Valid Windows time zone name.</param>
        /// <returns>A TimeZoneInformation instance from a time zone name in the Windows registry.</returns>
        /// <exception cref="System.ArgumentNullException">Parameter timeZoneName is null.</exception>
        /// <exception cref="System.ArgumentException"> Time zone name not found in the registry or the TZI data
        /// corresponding to timeZoneName is unexpected.
        /// </exception>
        public static TimeZoneInformation FromTimeZoneName(string timeZoneName)
        {
            // An empty name is rejected with the same exception as null, matching the documented
            // contract.
            if (string.IsNullOrEmpty(timeZoneName))
            {
                throw new ArgumentNullException("timeZoneName");
            }

            // OpenSubKey returns null when a key is absent; a missing Time Zones key finds no zone.
            using (RegistryKey localMachineTimeZones = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Time Zones"))
            using (RegistryKey timeZone = localMachineTimeZones?.OpenSubKey(timeZoneName))
            {
                if (timeZone != null)
                {
                    byte[] tziBytes = (byte[])timeZone.GetValue("TZI", null);
                    // A registry TZI value is exactly 44 bytes (three 4-byte biases plus two
                    // 16-byte SYSTEMTIME values); any other length, or a value that is not
                    // REG_BINARY, is treated as invalid data.
                    if (tziBytes != null && tziBytes.Length == 44)
                    {
                        return new TimeZoneInformation
                        {
                            // Convert the 44-byte TZI from a REG_BINARY into a 42-character string.
                            m_tzi = TziBytesToTzi42String(tziBytes)
                        };
                    }
                    else
                    {
                        throw new System.ArgumentException(CoreResource.TimeZoneTziInvalid, "timeZoneName");
                    }
                }
                else
                {
                    throw new System.ArgumentException(CoreResource.TimeZoneNotFound, "timeZoneName");
                }
            }
        }

        /// <summary>
        /// Creates a TimeZoneInformation instance from a string containing TZI information.
        /// </summary>
        /// <param name="tzi">
        /// String containing TZI information.
        /// 
        /// The string formats supported are:
        ///   - the 42-character format described for the Tzi property
        ///   - 131 characters: the 44 bytes of a registry TZI value as two-digit hexadecimal
        ///     numbers separated by commas
        /// </param>
        /// <returns>A TimeZoneInformation instance from the date in the tzi string.</returns>
        /// <exception cref="System.ArgumentNullException">Parameter tzi is null or empty.</exception>
        /// <exception cref="System.ArgumentException"> The tzi string format is not supported or the TZI data does not match
        /// the expected format.
        /// </exception>
        public static TimeZoneInformation FromTziString(string tzi)
        {
            // An empty string is rejected the same way as null, matching the documented contract.
            if (string.IsNullOrEmpty(tzi))
            {
                throw new ArgumentNullException("tzi");
            }

            var result = new TimeZoneInformation();

            // The length alone selects the layout; no other length is accepted, so a 42-character
            // hex list or a 131-character plain string fails later in its parser.
            switch (tzi.Length)
            {
                // 42 character string format.
                case 42:
                    result.m_tzi = ParseTzi42(tzi);
                    break;
                // Windows 44 byte format returned as 131 length string of 44 comma-separated values.
                case 131:
                    result.m_tzi = ParseTzi131(tzi);
                    break;
                default:
                    throw new ArgumentException(CoreResource.TziStringWrongLength, "tzi");
            }

            return result;
        }

        /// <summary>
        /// Checks each field's sign and digits but not its range, so a month of 99 passes. The
        /// input is returned unchanged, so a valid 42-character string round-trips exactly.
        /// </summary>
        private static string ParseTzi42(string tzi)
        {
            int value;
            CultureInfo culture = CultureInfo.InvariantCulture;
            // Only the three bias fields (offsets 0, 6 and 24) may carry a leading '-'; the year,
            // month, day, weekday, hour and minute fields must be digits only.
            if (int.TryParse(tzi.Substring(0, 6), NumberStyles.AllowLeadingSign, culture, out value)
                && int.TryParse(tzi.Substring(6, 4), NumberStyles.AllowLeadingSign, culture, out value)
                && int.TryParse(tzi.Substring(10, 4), NumberStyles.None, culture, out value)
                && int.TryParse(tzi.Substring(14, 2), NumberStyles.None, culture, out value)
                && int.TryParse(tzi.Substring(16, 2), NumberStyles.None, culture, out value)
                && int.TryParse(tzi.Substring(18, 2), NumberStyles.None, culture, out value)
                && int.TryParse(tzi.Substring(20, 2), NumberStyles.None, culture, out value)
                && int.TryParse(tzi.Substring(22, 2), NumberStyles.None, culture, out value)
                && int.TryParse(tzi.Substring(24, 4), NumberStyles.AllowLeadingSign, culture, out value)
                && int.TryParse(tzi.Substring(28, 4), NumberStyles.None, culture, out value)
                && int.TryParse(tzi.Substring(32, 2), NumberStyles.None, culture, out value)
                && int.TryParse(tzi.Substring(34, 2), NumberStyles.None, culture, out value)
                && int.TryParse(tzi.Substring(36, 2), NumberStyles.None, culture, out value)
                && int.TryParse(tzi.Substring(38, 2), NumberStyles.None, culture, out value)
                && int.TryParse(tzi.Substring(40, 2), NumberStyles.None, culture, out value))
            {
                return tzi;
            }
            else
            {
                throw new ArgumentException(CoreResource.TziStringWrongFormat, "tzi");
            }
        }

        /// <summary>
        /// Expects 44 hexadecimal bytes such as "c4,ff,ff,ff,...". Empty entries are dropped, so a
        /// doubled or trailing comma is tolerated as long as 44 values remain.
        /// </summary>
        private static string ParseTzi131(string tzi)
        {
            string[] tziHexValues = tzi.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (tziHexValues.Length != 44)
            {
                throw new ArgumentException(CoreResource.TziStringWrongFormat, "tzi");
            }

            byte[] tziBytes = new byte[tziHexValues.Length];
            for (int index = 0; index < tziHexValues.Length; ++index)
            {
                byte value;
                // AllowHexSpecifier rejects a "0x" prefix and values above FF, so each entry must
                // be one or two bare hex digits.
                if (byte.TryParse(tziHexValues[index], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
                {
                    tziBytes[index] = value;
                }
                else
                {
                    throw new ArgumentException(CoreResource.TziStringWrongFormat, "tzi");
                }
            }

            return TziBytesToTzi42String(tziBytes);
        }

        // See https://msdn.microsoft.com/en-us/library/windows/desktop/ms725481.aspx#time__zone_information_str
        // for the representation of TZI bytes and its structure.
        private static string TziBytesToTzi42String(byte[] tziBytes)
        {
            // BinaryReader reads little-endian, which matches the registry's byte order for the
            // LONG and WORD fields.
            using (var memoryStream = new MemoryStream(tziBytes))
            using (var reader = new BinaryReader(memoryStream))
            {
                int Bias = reader.ReadInt32();              // LONG Bias
                int StandardBias = reader.ReadInt32();      // LONG StandardBias
                int DaylightBias = reader.ReadInt32();      // LONG DaylightBias

                // SYSTEMTIME      StandardDate:
                var StdYear      = reader.ReadUInt16();     // WORD wYear
                var StdMonth     = reader.ReadUInt16();     // WORD wMonth
                var StdDayOfWeek = reader.ReadUInt16();     // WORD wDayOfWeek
                var StdDay       = reader.ReadUInt16();     // WORD wDay
                var StdHour      = reader.ReadUInt16();     // WORD wHour
                var StdMinute    = reader.ReadUInt16();     // WORD wMinute
                reader.ReadUInt16();                        // WORD wSecond
                reader.ReadUInt16();                        // WORD wMilliseconds

                // SYSTEMTIME      DaylightDate:
                var DstYear      = reader.ReadUInt16();     // WORD  wYear
                var DstMonth     = reader.ReadUInt16();     // WORD  wMonth
                var DstDayOfWeek = reader.ReadUInt16();     // WORD  wDayOfWeek
                var DstDay       = reader.ReadUInt16();     // WORD  wDay
                var DstHour      = reader.ReadUInt16();     // WORD  wHour
                var DstMinute    = reader.ReadUInt16();     // WORD  wMinute

                // The format puts the daylight block before the standard block, which is the
                // reverse of the struct order, and puts day before day-of-week. Custom formats
                // keep the width fixed: a Bias of 300 gives "000300" and -60 gives "-00060"; a
                // DaylightBias of -60 gives "-060". This yields 6+4+4+2*5+4+4+2*5 = 42 characters.
                return string.Format(CultureInfo.InvariantCulture,
                    "{0:000000;-00000}{1:0000;-000}{2:D4}{3:D2}{4:D2}{5:D2}{6:D2}{7:D2}{8:0000;-000}{9:D4}{10:D2}{11:D2}{12:D2}{13:D2}{14:D2}",
                    Bias, DaylightBias,
                    DstYear, DstMonth, DstDay, DstDayOfWeek, DstHour, DstMinute, StandardBias,
                    StdYear, StdMonth, StdDay, StdDayOfWeek, StdHour, StdMinute);
            }
        }

        /// <summary>
        /// Reads the machine's current zone from its separate registry values and builds the same
        /// 42-character layout as TziBytesToTzi42String.
        /// </summary>
        private static TimeZoneInformation GetLocalTimeZone()
        {
            using (RegistryKey currentTimeZone = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\TimeZoneInformation"))
            {
                // The casts assume these values are REG_DWORD and the Start values are REG_BINARY;
                // a missing value falls back to zero or 16 zero bytes, so a missing key's date
                // fields become all zeros.
                int bias = (int)currentTimeZone.GetValue("Bias", 0);
                int standardBias = (int)currentTimeZone.GetValue("StandardBias", 0);
                int daylightBias = (int)currentTimeZone.GetValue("DaylightBias", 0);
                byte[] standardStart = (byte[])currentTimeZone.GetValue("StandardStart", new byte[16]);
                byte[] daylightStart = (byte[])currentTimeZone.GetValue("DaylightStart", new byte[16]);


                // TIME_ZONE_INFORMATION struct: https://msdn.microsoft.com/en-us/library/ms725481(VS.85).aspx
                // SYSTEMTIME struct: https://msdn.microsoft.com/en-us/library/ms724950(VS.85).aspx
                ushort standardYear, standardMonth, standardDayOfWeek, standardDay, standardHour, standardMinute;
                // StandardStart and DaylightStart each hold one 16-byte SYSTEMTIME; only its first
                // six WORDs are used.
                using (var memStream = new MemoryStream(standardStart))
                using (var reader = new BinaryReader(memStream))
                {
                    standardYear      = reader.ReadUInt16();  // wYear
                    standardMonth     = reader.ReadUInt16();  // wMonth
                    standardDayOfWeek = reader.ReadUInt16();  // wDayOfWeek
                    standardDay       = reader.ReadUInt16();  // wDay
                    standardHour      = reader.ReadUInt16();  // wHour
                    standardMinute    = reader.ReadUInt16();  // wMinute
                    reader.ReadUInt16();                      // wSecond
                    reader.ReadUInt16();                      // wMilliseconds
                }

                ushort daylightYear, daylightMonth, daylightDayOfWeek, daylightDay, daylightHour, daylightMinute;
                using (var memStream = new MemoryStream(daylightStart))
                using (var reader = new BinaryReader(memStream))
                {
                    daylightYear      = reader.ReadUInt16();        // wYear
                    daylightMonth     = reader.ReadUInt16();        // wMonth
                    daylightDayOfWeek = reader.ReadUInt16();        // wDayOfWeek
                    daylightDay       = reader.ReadUInt16();        // wDay
                    daylightHour      = reader.ReadUInt16();        // wHour
                    daylightMinute    = reader.ReadUInt16();        // wMinute
                    reader.ReadUInt16();                            // wSecond
                    reader.ReadUInt16();                            // wMilliseconds
                }

                var result = new TimeZoneInformation();

                // This must stay in step with the format string in TziBytesToTzi42String, with the
                // same field order and widths, or Local would not compare equal to the same zone
                // loaded by name.
                result.m_tzi = string.Format(CultureInfo.InvariantCulture,
                    "{0:000000;-00000}{1:0000;-000}{2:D4}{3:D2}{4:D2}{5:D2}{6:D2}{7:D2}{8:0000;-000}{9:D4}{10:D2}{11:D2}{12:D2}{13:D2}{14:D2}",
                    bias, daylightBias,
                    daylightYear, daylightMonth, daylightDay, daylightDayOfWeek, daylightHour, daylightMinute,
                    standardBias,
                    standardYear, standardMonth, standardDay, standardDayOfWeek, standardHour, standardMinute);

                return result;
            }
        }

        /// <summary>
        /// Gets the TimeZoneInformation of the local machine from the registry.
        /// </summary>
        public static TimeZoneInformation Local
        {
            // Reads the registry again on every access, so a change to the system zone shows up on
            // the next call.
            get { return GetLocalTimeZone(); }
        }

        /// <summary>
        /// Gets the TimeZoneInformation for "UTC" or the unspecified time.
        /// </summary>
        public static TimeZoneInformation Utc
        {
            // All zeros means zero biases and no transition dates; IsUtc matches this exact
            // string, so other zero-bias strings are not treated as UTC.
            get { return TimeZoneInformation.FromTziString("000000000000000000000000000000000000000000"); }
        }

        /// <summary>
        /// Determines if the TimeZoneInformation is "UTC" or the unspecified time.
        /// </summary>
        internal bool IsUtc
        {
            // Throws NullReferenceException if m_tzi is unset, which cannot happen for instances
            // built by the factories.
            get { return (m_tzi.Equals("000000000000000000000000000000000000000000", StringComparison.Ordinal)); }
        }

        /// <summary>
        /// The underlying (time zone) information needed to convert between UTC and
        /// local time.  It is a fixed-length string of 42 characters containing
        /// numeric digits and, for negative biases, a leading '-'.  In the following
        /// table, "Index" determines the first character to examine.  You can use
        /// "Length" to calculate the last character (Index + Length - 1).
        /// 
        /// Notes:
        /// o Bias, DaylightBias and StandardBias are in minutes.
        /// 
        /// Index  Length  Description
        ///   0       6    Bias
        ///   6       4    DaylightBias
        ///  10       4    Year of DaylightDate
        ///  14       2    Month when DaylightDate takes effect
        ///  16       2    Day when DaylightDate takes effect
        ///  18       2    Day of week when DaylightDate takes effect
        ///  20       2    Hour when DaylightDate takes effect
        ///  22       2    Minute when DaylightDate takes effect
        ///  24       4    StandardBias
        ///  28       4    Year of StandardDate
        ///  32       2    Month when StandardDate takes effect
        ///  34       2    Day when StandardDate takes effect
        ///  36       2    Day of week when StandardDate takes effect
        ///  38       2    Hour when StandardDate takes effect
        ///  40       2    Minute when StandardDate takes effect
        /// </summary>
        internal string Tzi
        {
            get { return m_tzi; }
        }
    } // ends -- public class TimeZoneInformation

}
