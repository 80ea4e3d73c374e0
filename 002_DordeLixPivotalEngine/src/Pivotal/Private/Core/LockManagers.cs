/*
 * Scoped helpers over a ReaderWriterLockSlim: Lock enters a read, upgradeable or write lock, and
 * Unlock or Dispose leaves it, for use in using blocks. ReaderWriterLockSlim expects the leaving
 * call on the same thread that entered.
 */
using System;
using System.Threading;

namespace Pivotal.Private.Core
{
    /// <summary>Read-lock scope: Lock enters, Unlock or Dispose leaves if held.</summary>
    public sealed class ReadLockManager : IDisposable
    {
        private readonly ReaderWriterLockSlim m_lock;
        /// <summary>
        /// m_held lets Unlock and Dispose run more than once while leaving the lock only once, so a
        /// Dispose after Unlock does not throw.
        /// </summary>
        private bool m_held;

        public ReadLockManager(ReaderWriterLockSlim readerWriterLock) { m_lock = readerWriterLock; }

        public void Lock() { m_lock.EnterReadLock(); m_held = true; }

        public void Unlock()
        {
            if (m_held) { m_held = false; m_lock.ExitReadLock(); }
        }

        public void Dispose() { Unlock(); }
    }

    /// <summary>Upgradeable read-lock scope; a WriteLockManager inside it upgrades.</summary>
    public sealed class UpgradeableLockManager : IDisposable
    {
        private readonly ReaderWriterLockSlim m_lock;
        private bool m_held;

        public UpgradeableLockManager(ReaderWriterLockSlim readerWriterLock) { m_lock = readerWriterLock; }

        public void Lock() { m_lock.EnterUpgradeableReadLock(); m_held = true; }

        public void Unlock()
        {
            if (m_held) { m_held = false; m_lock.ExitUpgradeableReadLock(); }
        }

        public void Dispose() { Unlock(); }
    }

    /// <summary>Write-lock scope: Lock enters, Dispose leaves if held.</summary>
    public sealed class WriteLockManager : IDisposable
    {
        private readonly ReaderWriterLockSlim m_lock;
        private bool m_held;

        public WriteLockManager(ReaderWriterLockSlim readerWriterLock) { m_lock = readerWriterLock; }

        /// <summary>
        /// On a thread that holds an UpgradeableLockManager's lock this upgrades; on a thread
        /// holding only a read lock, ReaderWriterLockSlim throws under its default no-recursion
        /// policy.
        /// </summary>
        public void Lock() { m_lock.EnterWriteLock(); m_held = true; }

        public void Dispose()
        {
            if (m_held) { m_held = false; m_lock.ExitWriteLock(); }
        }
    }
}
