using System;
using System.EnterpriseServices;
using Pivotal.Interop.Com;

namespace Pivotal.Private.Server
{
    /// <summary>
    /// Scope that enters a server transaction context and leaves it on Dispose; use it in a using
    /// block so private_Leave runs on every path.
    /// </summary>
    internal class TransactionContext : IDisposable
    {
        private IPrivate_System m_system;
        private bool m_activeContext;

        private TransactionContext() { }

        internal TransactionContext(IRSystem system)
        {
            // Keep a reference to the transaction context to ensure that
            // it is not released while the context is still active.
            m_system = (IPrivate_System)system;

            // Begin a transaction context if one does not exist already.
            if (IsInComPlusTransaction() == false)
            {
                // A timeout of 0 is passed when no explicit timeout is given.
                m_system.private_Enter(0);
                m_activeContext = true;
            }
        }

        // Outside COM+ (a server run in-process) there is no transaction to join: Mono does not
        // implement ContextUtil, and .NET throws CONTEXT_E_NOCONTEXT as a COMException.
        private static bool IsInComPlusTransaction()
        {
            try
            {
                return ContextUtil.IsInTransaction;
            }
            catch (Exception e) when (e is NotImplementedException || e is System.Runtime.InteropServices.COMException)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike the other constructor, this one always enters a new context, even when already
        /// inside a transaction.
        /// </summary>
        internal TransactionContext(IRSystem system, int transactionTimeout)
        {
            // Keep a reference to the transaction context to ensure that
            // it is not released while the context is still active.
            m_system = (IPrivate_System)system;

            // Begin a transaction context using the specified timeout.
            m_system.private_Enter(transactionTimeout);
            m_activeContext = true;
        }

        /// <summary>
        /// Does nothing when this instance did not enter a context, so completion is left to the
        /// outer transaction owner.
        /// </summary>
        internal void SetComplete()
        {
            if (m_activeContext)
            {
                m_system.private_Complete();
            }
        }

        public void Dispose()
        {
            if (m_activeContext)
            {
                m_system.private_Leave();
                // Cleared so a second Dispose does not call private_Leave again.
                m_activeContext = false;
            }
            GC.SuppressFinalize(this);
        }
    }
}
