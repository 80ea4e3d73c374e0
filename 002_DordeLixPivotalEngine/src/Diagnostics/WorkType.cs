/*
 * Scopes a stretch of work to one timed component of the active operation: it starts that
 * component's timer on creation and hands timing back on Dispose. With a COM control, Create
 * starts the component on the active event and keeps the component it replaced, so Dispose can
 * restart it. In memory, Create bumps the operation's matching call count and starts the timer,
 * and Dispose stops it. Both Create overloads return null when nothing is active, and a using
 * statement accepts a null resource, so callers can wrap work unconditionally.
 */
using System;

namespace DordeLix.Pivotal.Engine.Diagnostics
{
    #region WorkType Class
    /// <summary>
    /// Represents a scope in which work is reported to a specific application component.
    /// </summary>
    /// <overloads>
    /// <summary>
    /// Provides the ability to measure how long a specific server call or code section takes to execute.
    /// </summary>
    /// </overloads>
    public class WorkType : IDisposable
    {
        #region Data Members
        private IHelper m_helper;
        #endregion

        #region Internal
        internal WorkType(global::Pivotal.Interop.Com.IPrivate_StatisticsControl control, TimedComponent previousComponent)
        {
            m_helper = new SystemHelper(control, previousComponent);
        }

        internal WorkType(ProfilerService profilerService, TimedComponent component)
        {
            m_helper = new ProxyHelper(profilerService, component);
        }

        internal static WorkType Create(global::Pivotal.Interop.Com.IPrivate_StatisticsControl control, TimedComponent component)
        {
            // If there is no active event, or the control returns none, the result is null.
            if (control.private_HasActiveEvent == true)
            {
                global::Pivotal.Interop.Com.IRStatisticsEvent activeEvent = control.GetActiveEvent();
                if (activeEvent != null)
                {
                    // private_StartTimer returns the component that was being timed, and Dispose
                    // later restarts it.
                    TimedComponent previousTimedComponent = ((global::Pivotal.Interop.Com.IPrivate_StatisticsEvent)activeEvent).private_StartTimer(component);
                    return new WorkType(control, previousTimedComponent);
                }
            }
            return null;
        }

        internal static WorkType Create(ProfilerService profilerService, TimedComponent component)
        {
            Operation op = profilerService.ActiveOperation;
            if (op != null)
            {
                // Only ClientTask, ServerTask and Database scopes count as calls. Other components
                // are timed without changing any count.
                if (component == TimedComponent.ClientTask)
                {
                    op.ClientTaskCallCount += 1;
                }
                else if (component == TimedComponent.ServerTask)
                {
                    op.ServerTaskCallCount += 1;
                }
                else if (component == TimedComponent.Database)
                {
                    op.DatabaseCallCount += 1;
                }
                op.StartTimer(component);
                return new WorkType(profilerService, component);
            }
            return null;
        }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Work happens only when called from Dispose(); the false path does nothing here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                m_helper.Dispose();
            }
        }
        #endregion

        #region SystemHelper Class
        class SystemHelper : IHelper
        {
            #region Data Members
            /// <summary>
            /// The component to resume when this scope ends.
            /// </summary>
            private TimedComponent m_previousComponent;
            private global::Pivotal.Interop.Com.IPrivate_StatisticsControl m_statisticsControl;
            #endregion

            #region private
            private SystemHelper()
            {
            }
            #endregion

            #region internal
            internal SystemHelper(global::Pivotal.Interop.Com.IPrivate_StatisticsControl control, TimedComponent previousComponent)
            {
                m_statisticsControl = control;
                m_previousComponent = previousComponent;
            }
            #endregion

            #region IHelper Members
            public void Dispose()
            {
                try
                {
                    // The active event is looked up again at disposal time. If it has ended, there
                    // is nothing to restore and nothing happens.
                    if (m_statisticsControl.private_HasActiveEvent == true)
                    {
                        global::Pivotal.Interop.Com.IRStatisticsEvent activeEvent = m_statisticsControl.GetActiveEvent();
                        if (activeEvent != null)
                        {
                            ((global::Pivotal.Interop.Com.IPrivate_StatisticsEvent)activeEvent).private_StartTimer(m_previousComponent);
                        }
                    }
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                }
            }
            #endregion
        }
        #endregion

        #region ProxyHelper Class
        class ProxyHelper : IHelper
        {
            #region Data Members
            private TimedComponent m_currentComponent;
            private ProfilerService m_profilerService;
            #endregion

            #region private
            private ProxyHelper()
            {
            }
            #endregion

            #region internal
            internal ProxyHelper(ProfilerService profilerService, TimedComponent component)
            {
                m_profilerService = profilerService;
                m_currentComponent = component;
            }
            #endregion

            #region IHelper Members
            public void Dispose()
            {
                // The operation is fetched again from the service at disposal time. If none is
                // active any more, disposing does nothing.
                Operation op = m_profilerService.ActiveOperation;
                if (op != null)
                {
                    op.StopTimer(m_currentComponent, true);
                }
            }
            #endregion
        }
        #endregion

        #region IHelper Interface
        interface IHelper
        {
            void Dispose();
        }
        #endregion
    }
    #endregion
}
