/*
 * Measures how long operations take, in one of two modes chosen by which Create overload is
 * called. With a COM statistics control, every call is forwarded through SystemHelper to that
 * control, and its COMExceptions are converted before being rethrown. Without one, ProxyHelper
 * keeps the enabled flag, the single active Operation and an OperationStatisticsCollection in
 * memory. The public members only forward to the IHelper picked in the constructor, so both modes
 * share one surface. A caller enables the service, calls CreateOperation, wraps sections in
 * StartWorkType scopes and reads OperationStatistics; in memory, entries passed to
 * AddOperationStatistics are appended and merged into a running total entry.
 */
using Pivotal.Interop.Com;
using Pivotal.Private.Common;

namespace DordeLix.Pivotal.Engine.Diagnostics
{
    #region ProfilerService Class
    /// <summary>
    /// Provides the ability to measure how long a server call or specific code section takes to execute.
    /// </summary>
    public class ProfilerService
    {
        #region Data Members
        /// <summary>
        /// Chosen once in the constructor and never replaced, so a service stays in the mode it was
        /// created with.
        /// </summary>
        IHelper m_helper;
        #endregion

        #region Private
        /// <summary>
        /// COM-backed mode. The control may be null; the public members then return false, an empty
        /// name, an empty collection or null, and writes are ignored.
        /// </summary>
        private ProfilerService(global::Pivotal.Interop.Com.IRStatisticsControl statisticsControl)
        {
            m_helper = new SystemHelper(statisticsControl);
        }

        /// <summary>
        /// In-memory mode. The service passes itself so ProxyHelper can hand it to each Operation
        /// and WorkType it creates.
        /// </summary>
        private ProfilerService()
        {
            m_helper = new ProxyHelper(this);
        }
        #endregion

        #region Internal
        /// <summary>
        /// The factories are internal, so only this assembly decides which mode a service uses.
        /// </summary>
        internal static ProfilerService Create(global::Pivotal.Interop.Com.IRStatisticsControl statisticsControl)
        {
            return new ProfilerService(statisticsControl);
        }

        internal static ProfilerService Create()
        {
            return new ProfilerService();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Creates a new named operation.
        /// </summary>
        /// <param name="name">Name of the operation.</param>
        public Operation CreateOperation(string name)
        {
            // An empty name is rejected with the same ArgumentNullException as null. A name made
            // only of whitespace passes.
            if (System.String.IsNullOrEmpty(name) == true)
            {
                throw new System.ArgumentNullException("name");
            }
            // Returns null rather than an Operation when profiling is disabled, or in COM mode
            // when there is no control. Callers receive null whenever nothing is being recorded.
            return m_helper.CreateOperation(name);
        }

        /// <summary>
        /// Changes the application component reporting work.
        /// </summary>
        /// <remarks>
        /// This method is only valid when an operation is in progress.  An operation is
        /// started by calling the <see cref='CreateOperation(string)'/>.
        /// </remarks>
        /// <returns>An <see cref='WorkType'/> object that defines a scope to this change in profiler statistics.
        /// When this object is disposed, the profiler will report work to the original application component.</returns>
        public WorkType StartWorkType(TimedComponent component)
        {
            // Returns null when profiling is disabled or nothing is active. A MiddleTier request
            // is recorded as ServerProxy in both modes.
            return m_helper.StartWorkType(component);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets whether statistic collection is enabled for all server calls.
        /// </summary>
        /// <remarks>
        /// Turning on statistic collection will retrieve additional information from each server call.
        /// </remarks>
        public bool IsEnabled
        {
            get
            {
                return m_helper.IsEnabled;
            }
            set
            {
                // In in-memory mode, turning this off while an operation is active throws
                // InvalidOperationException. Enabling is always accepted.
                m_helper.IsEnabled = value;
            }
        }

        /// <summary>
        /// Gets whether there is an active operation
        /// </summary>
        public bool HasActiveOperation
        {
            get
            {
                return m_helper.HasActiveOperation;
            }
        }

        /// <summary>
        /// Set and retrieve the name of the active operation.
        /// </summary>
        /// <remarks>
        /// This method is only valid when an operation is in progress. 
        /// </remarks>
        public string ActiveOperationName
        {
            get
            {
                return m_helper.ActiveOperationName;
            }
            set
            {
                // In in-memory mode, setting the name when no operation is active does nothing.
                m_helper.ActiveOperationName = value;
            }
        }

        /// <summary>
        /// Return statistics for each operation since the statistics were last cleared.
        /// </summary>
        /// <returns>
        /// A <see cref="OperationStatisticsCollection">OperationStatisticsCollection</see> instance.
        /// </returns>
        public OperationStatisticsCollection OperationStatistics
        {
            get
            {
                // In COM mode each read builds a new collection from the control's current events.
                // In memory the same live collection is returned, so it reflects later additions
                // and clears.
                return m_helper.OperationStatistics;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Clears the profiler service statistics.
        /// </summary>
        public void ClearStatistics()
        {
            // In memory this keeps the total entry object, zeroes it and puts it back into the
            // emptied collection.
            m_helper.ClearStatistics();
        }
        #endregion

        #region Internal Properties
        /// <summary>
        /// Read by WorkType's in-memory path to find the operation whose timers a scope starts and
        /// stops.
        /// </summary>
        internal Operation ActiveOperation
        {
            get
            {
                return m_helper.ActiveOperation;
            }
            set
            {
                m_helper.ActiveOperation = value;
            }
        }
        #endregion

        #region Internal Methods
        internal void AddOperationStatistics(OperationStatistics operationStatistics)
        {
            // In memory, entries that arrive while disabled are ignored. Otherwise each entry is
            // appended and merged into the total entry.
            m_helper.AddOperationStatistics(operationStatistics);
        }
        #endregion

        #region SystemHelper
        /// <summary>
        /// Forwards to the COM statistics control and turns each COMException into the exception
        /// that COMExceptionConverter.Convert produces.
        /// </summary>
        class SystemHelper : IHelper
        {
            #region Data Members

            private global::Pivotal.Interop.Com.IPrivate_StatisticsControl m_statisticsControl;

            #endregion

            #region Internal
            /// <summary>
            /// A null control passes the cast as null. That is why the members below test
            /// m_statisticsControl before using it.
            /// </summary>
            internal SystemHelper(global::Pivotal.Interop.Com.IRStatisticsControl statisticsControl)
            {
                // Cast this object to our hidden interface so the internal methods of this
                // class can be called from within this assembly.
                m_statisticsControl = (global::Pivotal.Interop.Com.IPrivate_StatisticsControl)statisticsControl;
            }
            #endregion

            #region IHelper Members

            public Operation CreateOperation(string name)
            {
                // Nothing is started unless the control exists and reports Enabled, so a disabled
                // control yields null instead of an Operation.
                if (m_statisticsControl != null && m_statisticsControl.Enabled == true)
                {
                    try
                    {
                        // The event is started on the control before the Operation wrapper is
                        // built. If the start fails, the call throws and no Operation is returned.
                        m_statisticsControl.StartEvent(name);
                        return new Operation(m_statisticsControl);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
                return null;
            }
            
            public WorkType StartWorkType(TimedComponent component)
            {
                if (m_statisticsControl != null && m_statisticsControl.Enabled == true)
                {
                    try
                    {
                        // MiddleTier is folded into ServerProxy before the timer starts, so work
                        // started through this method is recorded under ServerProxy, never
                        // MiddleTier.
                        if (component == TimedComponent.MiddleTier)
                        {
                            component = TimedComponent.ServerProxy;
                        }
                        // Returns null when the control has no active event, so a WorkType exists
                        // only while an event is running.
                        return WorkType.Create(m_statisticsControl, component);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
                return null;
            }
            #endregion

            #region Public Properties
            public bool IsEnabled
            {
                get
                {
                    // With no control, profiling reports itself as disabled.
                    if (m_statisticsControl != null)
                    {
                        try
                        {
                            return m_statisticsControl.Enabled;
                        }
                        catch (System.Runtime.InteropServices.COMException e)
                        {
                            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                        }
                    }
                    return false;
                }
                set
                {
                    if (m_statisticsControl != null)
                    {
                        try
                        {
                            m_statisticsControl.Enabled = value;
                        }
                        catch (System.Runtime.InteropServices.COMException e)
                        {
                            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                        }
                    }
                }
            }

            public bool HasActiveOperation
            {
                get
                {
                    if (m_statisticsControl != null)
                    {
                        try
                        {
                            return m_statisticsControl.private_HasActiveEvent;
                        }
                        catch (System.Runtime.InteropServices.COMException e)
                        {
                            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            public string ActiveOperationName
            {
                get
                {
                    if (m_statisticsControl != null)
                    {
                        try
                        {
                            return m_statisticsControl.private_ActiveEventName;
                        }
                        catch (System.Runtime.InteropServices.COMException e)
                        {
                            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                        }
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
                set
                {
                    if (m_statisticsControl != null)
                    {
                        try
                        {
                            m_statisticsControl.private_ActiveEventName = value;
                        }
                        catch (System.Runtime.InteropServices.COMException e)
                        {
                            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                        }
                    }
                }
            }

            public OperationStatisticsCollection OperationStatistics
            {
                get
                {
                    if (m_statisticsControl != null)
                    {
                        try
                        {
                            // A fresh collection wraps the control's events on every read, so two
                            // reads give distinct objects.
                            return OperationStatisticsCollection.Create(m_statisticsControl.GetStatisticsEvents());
                        }
                        catch (System.Runtime.InteropServices.COMException e)
                        {
                            throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                        }
                    }
                    else
                    {
                        // With no control, an empty in-memory collection is returned rather than
                        // null.
                        return OperationStatisticsCollection.Create();
                    }
                }
            }
            #endregion

            #region Public Methods

            public void ClearStatistics()
            {
                if (m_statisticsControl != null)
                {
                    try
                    {
                        m_statisticsControl.ClearEvents();
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }
            #endregion

            #region Internal Properties
            public Operation ActiveOperation
            {
                get
                {
                    throw new System.NotImplementedException();
                }
                set
                {
                    throw new System.NotImplementedException();
                }
            }
            #endregion

            #region Internal Methods
            public void AddOperationStatistics(OperationStatistics operationStatistics)
            {
                throw new System.NotImplementedException();
            }
            #endregion
        }
        #endregion

        #region ProxyHelper
        /// <summary>
        /// Keeps all profiling state in memory: an enabled flag, at most one active Operation, and
        /// a collection that holds a running total entry plus each added entry.
        /// </summary>
        class ProxyHelper : IHelper
        {
            #region Data Members

            /// <summary>
            /// Starts false, so nothing is recorded until IsEnabled is set to true.
            /// </summary>
            private bool m_isEnabled = false;
            /// <summary>
            /// The entry named from CoreResource.Total, into which every added entry is merged. The
            /// same object is reused across ClearStatistics calls.
            /// </summary>
            private OperationStatistics m_totalStatistics;
            /// <summary>
            /// Handed to each new Operation and WorkType.
            /// </summary>
            private ProfilerService m_parent;
            private OperationStatisticsCollection m_statisticsCollection;
            /// <summary>
            /// Null means no operation is in progress. HasActiveOperation and ActiveOperationName
            /// are derived from it.
            /// </summary>
            private Operation m_activeOperation;

            #endregion

            #region Private
            private ProxyHelper()
            {
            }
            #endregion
            
            #region Internal
            internal ProxyHelper(ProfilerService profilerService)
            {
                m_parent = profilerService;
                m_statisticsCollection = OperationStatisticsCollection.Create();
                m_totalStatistics = DordeLix.Pivotal.Engine.Diagnostics.OperationStatistics.Create(global::Pivotal.Core.CoreResource.Total);
                // The total entry is added at construction, so a new collection already holds it.
                m_statisticsCollection.Add(m_totalStatistics);
            }
            #endregion

            #region IHelper Members
            public Operation CreateOperation(string name)
            {
                if (this.IsEnabled == true)
                {
                    // Only one operation may be active. A second CreateOperation before the first
                    // is cleared throws with the active operation's name.
                    if (this.HasActiveOperation == false)
                    {
                        m_activeOperation = new Operation(name, m_parent);
                        // The Client component is timed from the moment the operation is created.
                        m_activeOperation.StartTimer(TimedComponent.Client);
                        return m_activeOperation;
                    }
                    else
                    {
                        throw new System.InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, global::Pivotal.Core.CoreResource.ErrorCreatingOperation, m_activeOperation.Name));
                    }
                }
                return null;
            }

            public WorkType StartWorkType(TimedComponent component)
            {
                if (this.IsEnabled == true)
                {
                    if (component == TimedComponent.MiddleTier)
                    {
                        component = TimedComponent.ServerProxy;
                    }
                    // WorkType.Create returns null when the service has no active operation.
                    return WorkType.Create(m_parent, component);
                }
                return null;
            }
            #endregion

            #region Public Properties
            public bool IsEnabled
            {
                get
                {
                    return m_isEnabled;
                }
                set
                {
                    // Only the change from enabled to disabled is checked, and only an active
                    // operation blocks it. Setting the same value again never throws.
                    if (m_isEnabled == true && value == false)
                    {
                        if (m_activeOperation != null)
                        {
                            throw new System.InvalidOperationException(string.Format(System.Globalization.CultureInfo.InvariantCulture, global::Pivotal.Core.CoreResource.ErrorDisablingProfilerService, m_activeOperation.Name));
                        }
                    }
                    m_isEnabled = value;
                }
            }

            public bool HasActiveOperation
            {
                get
                {
                    return m_activeOperation != null;
                }
            }

            public string ActiveOperationName
            {
                get
                {
                    if (m_activeOperation == null)
                    {
                        return string.Empty;
                    }
                    return m_activeOperation.Name;
                }
                set
                {
                    if (m_activeOperation != null)
                    {
                        m_activeOperation.Name = value;
                    }
                }
            }

            public OperationStatisticsCollection OperationStatistics
            {
                get
                {
                    return m_statisticsCollection;
                }
            }
            #endregion

            #region Public Methods
            public void ClearStatistics()
            {
                // The total entry is cleared and renamed rather than replaced, then re-added after
                // the collection is emptied. This keeps it the one object that
                // AddOperationStatistics merges into.
                m_totalStatistics.Clear();
                m_totalStatistics.Name = global::Pivotal.Core.CoreResource.Total;
                m_statisticsCollection.Clear();
                m_statisticsCollection.Add(m_totalStatistics);
            }
            #endregion

            #region Internal Properties
            public Operation ActiveOperation
            {
                get
                {
                    return m_activeOperation;
                }
                set
                {
                    // Setting null here ends the active operation as far as HasActiveOperation,
                    // CreateOperation and the IsEnabled setter are concerned.
                    m_activeOperation = value;
                }
            }
            #endregion

            #region Internal Methods
            public void AddOperationStatistics(OperationStatistics operationStatistics)
            {
                // Entries that arrive while disabled are dropped from both the total and the
                // collection.
                if (m_isEnabled == true)
                {
                    m_totalStatistics.Merge(operationStatistics);
                    m_statisticsCollection.Add(operationStatistics);
                }
            }
            #endregion
        }
        #endregion

        #region IHelper Interface
        /// <summary>
        /// The contract both modes implement. Each public and internal member of ProfilerService
        /// forwards to one member here.
        /// </summary>
        interface IHelper
        {
            Operation CreateOperation(string name);
            WorkType StartWorkType(TimedComponent component);
            bool IsEnabled { get; set; }
            bool HasActiveOperation { get; }
            string ActiveOperationName { get; set; }
            OperationStatisticsCollection OperationStatistics { get; }
            Operation ActiveOperation { get; set; }
            void AddOperationStatistics(OperationStatistics operationStatistics);
            void ClearStatistics();
        }
        #endregion
    }
    #endregion
}
