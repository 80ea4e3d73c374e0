/*
 * Keeps a per-thread stack of override settings, here a flag for disabling a read-committed lock
 * hint. New pushes a context onto the calling thread's stack, and Dispose pops the top of the
 * current thread's stack. Contexts therefore need disposing on their creating thread in reverse
 * order of creation. Current peeks at the top and returns null when the stack is empty.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace DordeLix.Pivotal.Engine.Server
{
    public class OverrideContext : IDisposable
    {
        #region Fields

        /// <summary>
        /// Keyed by managed thread id; a stack is created on first access and is not removed here.
        /// </summary>
        private static readonly ConcurrentDictionary<int, ConcurrentStack<OverrideContext>> s_contexts = new ConcurrentDictionary<int, ConcurrentStack<OverrideContext>>();

        #endregion

        #region Properties

        public static OverrideContext Current
        {
            get
            {
                OverrideContext context;
                CurrentStack.TryPeek(out context);
                return context;
            }
        }

        protected static ConcurrentStack<OverrideContext> CurrentStack
        {
            get { return GetContextStack(Thread.CurrentThread.ManagedThreadId); }
        }

        public bool DisableLockHintReadCommittedLock { get; set; }

        /// <summary>
        /// Records the creating thread; Dispose pops the current thread's stack and does not
        /// consult this value.
        /// </summary>
        public int ThreadId { get; private set; }

        #endregion

        #region Constructor

        private OverrideContext()
        {
            DisableLockHintReadCommittedLock = false;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            OverrideContext context;
            // Removes whatever is on top, which is this instance only if disposal follows creation
            // order on the same thread; on an empty stack nothing happens.
            CurrentStack.TryPop(out context);
        }

        #endregion

        #region Public Methods

        public static OverrideContext New(bool disableLockHintReadCommittedLock = false)
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;

            OverrideContext context = new OverrideContext();
            context.DisableLockHintReadCommittedLock = disableLockHintReadCommittedLock;
            context.ThreadId = threadId;
            GetContextStack(threadId).Push(context);

            return context;
        }

        private static ConcurrentStack<OverrideContext> GetContextStack(int threadId)
        {
            // If another call adds the key between this check and TryAdd, TryAdd returns false and
            // the indexer reads the stack already stored.
            if (!s_contexts.ContainsKey(threadId))
            {
                s_contexts.TryAdd(threadId, new ConcurrentStack<OverrideContext>());
            }
            return s_contexts[threadId];
        }

        #endregion
    }
}
