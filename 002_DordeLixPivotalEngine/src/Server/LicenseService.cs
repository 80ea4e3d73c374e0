/*
 * Assigns and unassigns user licenses through a COM system object. Instances come from Create,
 * which returns null for a null system. Each method checks the user name and runs the COM call
 * inside a TransactionContext. It marks the transaction complete only after the call returns, and
 * rethrows any COMException in the form COMExceptionConverter produces.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Pivotal.Interop.Com;
using Pivotal.Private.Common;
using Pivotal.Private.Server;

namespace DordeLix.Pivotal.Engine.Server
{
    public class LicenseService
    {
        private IPrivate_System m_system;

        #region constructors

        internal LicenseService() { } // used to mock this class

        
        private LicenseService(IRSystem system)
        {
            // The cast throws InvalidCastException if the supplied system does not also implement
            // IPrivate_System.
            m_system = (IPrivate_System)system;
        }
        #endregion

        #region Create Methods
        internal static LicenseService Create(IRSystem system)
        {
            if (system == null)
            {
                return null;
            }
            return new LicenseService(system);
        }
        #endregion

        #region Public Methods
        
        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly")]
        public void AssignLicense(string userName)
        {
            // Null and empty names are both rejected, and both are reported as
            // ArgumentNullException.
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentNullException(nameof(userName));
            }

            try
            {
                using (TransactionContext transaction = new TransactionContext(m_system))
                {
                    m_system.AssignLicense(userName);
                    // SetComplete is reached only if AssignLicense returned normally; on an
                    // exception the using block disposes the transaction without it being marked
                    // complete.
                    transaction.SetComplete();
                }
            }
            catch (COMException e)
            {
                // Only COMException is converted; any other exception propagates unchanged.
                throw COMExceptionConverter.Convert(e);
            }
        }

        
        [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly")]
        public void UnassignLicense(string userName)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentNullException(nameof(userName));
            }

            try
            {
                using (TransactionContext transaction = new TransactionContext(m_system))
                {
                    m_system.UnassignLicense(userName);
                    transaction.SetComplete();
                }
            }
            catch (COMException e)
            {
                throw COMExceptionConverter.Convert(e);
            }
        }

        #endregion
    }
}
