/*
 * Supplies system information either live from a COM system client or from values read once out of
 * a serialized stream, and the constructor used picks the source. Every public property forwards
 * to a private IHelper, so callers see the same SystemInformation surface either way. SystemHelper
 * calls COM on each property read and rethrows COM failures through COMExceptionConverter.
 * ProxyHelper decodes all values in its constructor and afterwards only returns stored fields.
 * IRSysClnt is available only on the COM path.
 */
using System;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Core;
using DordeLix.Pivotal.Engine.Common;

namespace Pivotal.Private.Client
{
    internal class ClientSystemInformation : SystemInformation
    {
        /// <summary>
        /// Set by one of the two internal constructors and never reassigned; every property below
        /// depends on it being non-null.
        /// </summary>
        private IHelper m_helper;

        /// <summary>
        /// Private, so code outside the class can only build an instance through a constructor that
        /// assigns m_helper.
        /// </summary>
        private ClientSystemInformation() { }

        internal ClientSystemInformation(IRSysClnt sysClient)
        {
            m_helper = new SystemHelper(sysClient);
        }

        /// <summary>
        /// The reader must be positioned at the start of the system record; ProxyHelper consumes
        /// its fields in a fixed order, leaving the stream just past that record.
        /// </summary>
        internal ClientSystemInformation(StreamReaderHelper reader, string systemName)
        {
            m_helper = new ProxyHelper(reader, systemName);
        }

        /// <summary>
        /// Null when built from a stream, so callers needing a live COM client must check for null.
        /// </summary>
        internal IRSysClnt IRSysClnt
        {
            get { return m_helper.IRSysClnt; }
        }

        #region SystemInformation

        public override bool IsMobile
        {
            get { return m_helper.IsMobile; }
        }

        public override SystemFlagCollection BMSystemFlags
        {
            get { return m_helper.BMSystemFlags; }
        }

        public override SystemFlagCollection EDSystemFlags
        {
            get { return m_helper.EDSystemFlags; }
        }

        public override string SystemName
        {
            get { return m_helper.SystemName; }
        }

        public override DateTime BuildDate
        {
            get { return m_helper.BuildDate; }
        }

        public override string ReleaseVersion
        {
            get { return m_helper.ReleaseVersion; }
        }

        /// <summary>
        /// Internal only; the COM-backed helper always reports false, and only the stream-backed
        /// helper can report true.
        /// </summary>
        internal bool IsOracle
        {
            get { return m_helper.IsOracle; }
        }

        #endregion SystemInformation

        private interface IHelper
        {
            IRSysClnt IRSysClnt { get; }
            bool IsMobile { get; }
            SystemFlagCollection BMSystemFlags { get; }
            SystemFlagCollection EDSystemFlags { get; }
            string SystemName { get; }
            DateTime BuildDate { get; }
            string ReleaseVersion { get; }
            bool IsOracle { get; }
        }

        private class SystemHelper : IHelper
        {
            private IRSysClnt m_sysClient;

            internal SystemHelper(IRSysClnt sysClient)
            {
                m_sysClient = sysClient;
            }

            #region IHelper Members

            public IRSysClnt IRSysClnt
            {
                get { return m_sysClient; }
            }

            public bool IsMobile
            {
                get
                {
                    // Only COMException is converted; any other exception from the call propagates
                    // unchanged. The same pattern guards every COM-backed getter below.
                    try { return m_sysClient.IsMobile(); }
                    catch (System.Runtime.InteropServices.COMException ex) { throw COMExceptionConverter.Convert(ex); }
                }
            }

            public SystemFlagCollection BMSystemFlags
            {
                get
                {
                    // Nothing is cached, so each read crosses to COM again and calls
                    // SystemFlagCollection.Create again.
                    try { return SystemFlagCollection.Create(m_sysClient.BMSystemFlags); }
                    catch (System.Runtime.InteropServices.COMException ex) { throw COMExceptionConverter.Convert(ex); }
                }
            }

            public SystemFlagCollection EDSystemFlags
            {
                get
                {
                    try { return SystemFlagCollection.Create(m_sysClient.EDSystemFlags); }
                    catch (System.Runtime.InteropServices.COMException ex) { throw COMExceptionConverter.Convert(ex); }
                }
            }

            public string SystemName
            {
                get
                {
                    try { return m_sysClient.SystemName; }
                    catch (System.Runtime.InteropServices.COMException ex) { throw COMExceptionConverter.Convert(ex); }
                }
            }

            public DateTime BuildDate
            {
                get
                {
                    // Reaches the build date through the IPrivate_SysClnt interface of the same
                    // object and unboxes the result to DateTime.
                    try { return (DateTime)((IPrivate_SysClnt)m_sysClient).private_GetServerBuildDate(); }
                    catch (System.Runtime.InteropServices.COMException ex) { throw COMExceptionConverter.Convert(ex); }
                }
            }

            public string ReleaseVersion
            {
                get
                {
                    try { return ((IPrivate_SysClnt)m_sysClient).private_GetReleaseVersion(); }
                    catch (System.Runtime.InteropServices.COMException ex) { throw COMExceptionConverter.Convert(ex); }
                }
            }

            public bool IsOracle
            {
                get { return false; }
            }

            #endregion IHelper Members
        }

        private class ProxyHelper : IHelper
        {
            private SystemFlagCollection m_edFlags;
            private SystemFlagCollection m_bmFlags;
            private string m_systemName;
            private DateTime m_buildDate;
            private string m_releaseVersion;
            private bool m_isMobile;
            private bool m_oracle;

            internal ProxyHelper(StreamReaderHelper reader, string systemName)
            {
                m_systemName = systemName;
                // Field order in the stream is fixed: two flag collections, two strings, three
                // booleans, a date, a string and an int. Every value is read, even the unused
                // ones, because skipping any would misalign all later reads.
                m_bmFlags = SystemFlagCollection.Create(reader);
                m_edFlags = SystemFlagCollection.Create(reader);
                reader.ReadAsCRString();
                reader.ReadAsCRString();
                reader.ReadBool();
                // Of the three booleans only the middle one is kept.
                m_oracle = reader.ReadBool();
                reader.ReadBool();
                m_buildDate = reader.ReadDate();
                m_releaseVersion = reader.ReadAsCRString();
                // Only the 128 bit of the int decides IsMobile; for example 130 gives true and 127
                // gives false, whatever the other bits hold.
                m_isMobile = ((reader.ReadInt() & 128) != 0 ? true : false);
            }

            #region IHelper Members

            public IRSysClnt IRSysClnt
            {
                get { return null; }
            }

            public bool IsMobile
            {
                get { return m_isMobile; }
            }

            public SystemFlagCollection BMSystemFlags
            {
                get { return m_bmFlags; }
            }

            public SystemFlagCollection EDSystemFlags
            {
                get { return m_edFlags; }
            }

            public string SystemName
            {
                get { return m_systemName; }
            }

            public DateTime BuildDate
            {
                get { return m_buildDate; }
            }

            public string ReleaseVersion
            {
                get { return m_releaseVersion; }
            }

            public bool IsOracle
            {
                get { return m_oracle; }
            }

            #endregion IHelper Members
        }
    }
}
