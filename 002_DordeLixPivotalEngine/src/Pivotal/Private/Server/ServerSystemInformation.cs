/*
 * Answers the SystemInformation queries directly from a server-side IPrivate_System COM object.
 * Each getter calls COM on every access, with nothing cached. Any COMException is rethrown through
 * COMExceptionConverter, while other exceptions pass through unchanged.
 */
using Pivotal.Interop.Com;
using DordeLix.Pivotal.Engine.Common;
using Pivotal.Private.Common;

namespace Pivotal.Private.Server
{
    internal class ServerSystemInformation : SystemInformation
    {
        private IPrivate_System m_system;

        /// <summary>
        /// Leaves m_system null; only the internal constructor gives a usable instance.
        /// </summary>
        private ServerSystemInformation() { }

        internal ServerSystemInformation(IPrivate_System system)
        {
            m_system = system;
        }

        /// <summary>
        /// Exposes the same object passed to the constructor, for callers that need the raw COM
        /// interface.
        /// </summary>
        internal IPrivate_System IRSystem
        {
            get { return m_system; }
        }

        #region SystemInformation

        public override bool IsMobile
        {
            get
            {
                try { return m_system.private_IsMobile; }
                catch (System.Runtime.InteropServices.COMException ex) { throw COMExceptionConverter.Convert(ex); }
            }
        }

        public override SystemFlagCollection BMSystemFlags
        {
            get
            {
                // SystemFlagCollection.Create is called with the COM value on each read, so
                // repeated reads cross to COM again.
                try { return SystemFlagCollection.Create(m_system.private_BMSystemFlags); }
                catch (System.Runtime.InteropServices.COMException ex) { throw COMExceptionConverter.Convert(ex); }
            }
        }

        public override SystemFlagCollection EDSystemFlags
        {
            get
            {
                try { return SystemFlagCollection.Create(m_system.private_EDSystemFlags); }
                catch (System.Runtime.InteropServices.COMException ex) { throw COMExceptionConverter.Convert(ex); }
            }
        }

        public override string SystemName
        {
            get
            {
                try { return m_system.SystemName; }
                catch (System.Runtime.InteropServices.COMException ex) { throw COMExceptionConverter.Convert(ex); }
            }
        }

        public override System.DateTime BuildDate
        {
            get
            {
                // The COM call returns an untyped value that is unboxed to DateTime.
                try { return (System.DateTime)m_system.private_GetServerBuildDate(); }
                catch (System.Runtime.InteropServices.COMException ex) { throw COMExceptionConverter.Convert(ex); }
            }
        }

        public override string ReleaseVersion
        {
            get
            {
                try { return m_system.private_GetReleaseVersion(); }
                catch (System.Runtime.InteropServices.COMException ex) { throw COMExceptionConverter.Convert(ex); }
            }
        }

        #endregion SystemInformation
    }
}
