/*
 * Times the phases of one profiled operation and gathers its call counts and server-call network
 * figures. An Operation forwards every member to a private helper chosen by its constructor. The
 * statistics-control constructor gives a helper whose disposal ends a COM statistics event and
 * whose other members throw NotImplementedException. The profiler constructor gives a helper that
 * keeps one Stopwatch per TimedComponent and runs at most one of them at a time. Between starting
 * and stopping server-call collection, the proxy helper also times network traffic and tracks byte
 * counts for that call, then folds them into the operation's statistics; disposing the operation
 * while it is the profiler's active operation totals every timer and hands the statistics to the
 * profiler.
 */
namespace DordeLix.Pivotal.Engine.Diagnostics
{
    using global::Pivotal.Interop.Com;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.EnterpriseServices;
    using System.Runtime.InteropServices;
    using System.Text;
    using global::Pivotal.Private.Core;
    using global::Pivotal.Private.Common;
    /// <summary>
    /// Every member goes through m_helper, so which constructor ran decides whether anything beyond
    /// Dispose does work.
    /// </summary>
    public class Operation : IDisposable
    {
        /// <summary>
        /// Assigned a new helper by each constructor and never replaced afterwards.
        /// </summary>
        private IHelper m_helper;
        /// <summary>
        /// Builds an operation on the COM statistics-control path, which supports only Dispose.
        /// </summary>
        internal Operation(IPrivate_StatisticsControl statisticsControl)
        {
            m_helper = new SystemHelper(statisticsControl);
        }

        /// <summary>
        /// Passes itself to the helper so that, on disposal, the helper can check whether this
        /// instance is still the profiler's ActiveOperation.
        /// </summary>
        internal Operation(string name, ProfilerService profiler)
        {
            m_helper = new ProxyHelper(name, this, profiler);
        }

        internal string Name
        {
            get { return m_helper.Name; }
            set { m_helper.Name = value; }
        }

        internal long ClientTaskCallCount
        {
            get { return m_helper.ClientTaskCallCount; }
            set { m_helper.ClientTaskCallCount = value; }
        }

        internal long ServerTaskCallCount
        {
            get { return m_helper.ServerTaskCallCount; }
            set { m_helper.ServerTaskCallCount = value; }
        }

        internal long DatabaseCallCount
        {
            get { return m_helper.DatabaseCallCount; }
            set { m_helper.DatabaseCallCount = value; }
        }

        /// <summary>
        /// True only between StartCollectingServerCallStatistics and
        /// StopCollectingServerCallStatistics.
        /// </summary>
        internal bool CollectingServerCallStatistics
        {
            get { return m_helper.CollectingServerCallStatistics; }
        }

        internal long NetworkDataSent
        {
            get { return m_helper.NetworkDataSent; }
            set { m_helper.NetworkDataSent = value; }
        }

        internal long NetworkDataReceived
        {
            get { return m_helper.NetworkDataReceived; }
            set { m_helper.NetworkDataReceived = value; }
        }

        internal long WebServerSerializationTime
        {
            get { return m_helper.WebServerSerializationTime; }
            set { m_helper.WebServerSerializationTime = value; }
        }

        internal long GetElapsedMilliseconds(TimedComponent component)
        {
            return m_helper.GetElapsedMilliseconds(component);
        }

        internal void StartTimer(TimedComponent component)
        {
            m_helper.StartTimer(component);
        }

        /// <summary>
        /// With startPreviousTimer true, the timer that ran before this one resumes, so a nested
        /// phase hands time back to the phase that called it.
        /// </summary>
        internal void StopTimer(TimedComponent component, bool startPreviousTimer)
        {
            m_helper.StopTimer(component, startPreviousTimer);
        }

        internal void StartServerCallNetworkTimer()
        {
            m_helper.StartServerCallNetworkTimer();
        }

        /// <summary>
        /// Does nothing unless a server call is being collected and the network timer is running.
        /// </summary>
        internal void StopServerCallNetworkTimer(bool startPreviousTimer)
        {
            m_helper.StopServerCallNetworkTimer(startPreviousTimer);
        }

        internal void StartCollectingServerCallStatistics(string serverCallName)
        {
            m_helper.StartCollectingServerCallStatistics(serverCallName);
        }

        /// <summary>
        /// The reader goes on to ServerCallStatistics.MergeStatistics and may be null, as when the
        /// proxy helper closes an open collection before starting another.
        /// </summary>
        internal void StopCollectingServerCallStatistics(StreamReaderHelper serverStatisticsReader)
        {
            m_helper.StopCollectingServerCallStatistics(serverStatisticsReader);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the helper is released, and only when called from Dispose(); with disposing false
        /// nothing is done.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_helper.Dispose();
            }
        }

        private class SystemHelper : IHelper
        {
            private IPrivate_StatisticsControl m_statisticsControl;

            internal SystemHelper(IPrivate_StatisticsControl statisticsControl)
            {
                m_statisticsControl = statisticsControl;
            }

            /// <summary>
            /// Ends the statistics event only when the control reports itself enabled; a
            /// COMException from either call is rethrown as whatever COMExceptionConverter.Convert
            /// returns.
            /// </summary>
            public void Dispose()
            {
                try
                {
                    if (m_statisticsControl.Enabled)
                    {
                        m_statisticsControl.StopEvent();
                    }
                }
                catch (COMException e)
                {
                    throw COMExceptionConverter.Convert(e);
                }
            }

            #region Dummy Helper

            /// <summary>
            /// Each member from here to the end of this class throws NotImplementedException, so an
            /// Operation built from a statistics control may only be disposed.
            /// </summary>
            public string Name
            {
                get { throw new NotImplementedException(); }
                set { throw new NotImplementedException(); }
            }

            public bool CollectingServerCallStatistics
            {
                get { throw new NotImplementedException(); }
            }

            public long ClientTaskCallCount
            {
                get { throw new NotImplementedException(); }
                set { throw new NotImplementedException(); }
            }

            public long ServerTaskCallCount
            {
                get { throw new NotImplementedException(); }
                set { throw new NotImplementedException(); }
            }

            public long DatabaseCallCount
            {
                get { throw new NotImplementedException(); }
                set { throw new NotImplementedException(); }
            }

            public long NetworkDataSent
            {
                get { throw new NotImplementedException(); }
                set { throw new NotImplementedException(); }
            }

            public long NetworkDataReceived
            {
                get { throw new NotImplementedException(); }
                set { throw new NotImplementedException(); }
            }

            public long WebServerSerializationTime
            {
                get { throw new NotImplementedException(); }
                set { throw new NotImplementedException(); }
            }

            #endregion Dummy Helper

            #region Method Stubs

            public void StartTimer(TimedComponent component)
            {
                throw new NotImplementedException();
            }

            public void StartServerCallNetworkTimer()
            {
                throw new NotImplementedException();
            }

            public void StopTimer(TimedComponent component, bool startPreviousTimer)
            {
                throw new NotImplementedException();
            }

            public void StopServerCallNetworkTimer(bool startPreviousTimer)
            {
                throw new NotImplementedException();
            }

            public long GetElapsedMilliseconds(TimedComponent component)
            {
                throw new NotImplementedException();
            }

            public void StartCollectingServerCallStatistics(string serverCallName)
            {
                throw new NotImplementedException();
            }

            public void StopCollectingServerCallStatistics(StreamReaderHelper serverStatisticsReader)
            {
                throw new NotImplementedException();
            }

            #endregion Method Stubs
        }

        /// <summary>
        /// Holds the real timing state for a profiler-created operation; all of it is per instance
        /// and the class takes no locks.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            // class level variables
            private Operation m_parentClass;

            private ProfilerService m_profilerService;
            private OperationStatistics m_operationStatistics;
            /// <summary>
            /// One Stopwatch per component, created on its first StartTimer and reused after that,
            /// so a component's elapsed time sums every span it ran.
            /// </summary>
            private Dictionary<TimedComponent, Stopwatch> m_componentTimerMap = new Dictionary<TimedComponent, Stopwatch>();

            /// <summary>
            /// The map timer or network timer currently running, or null when none is; these
            /// methods keep at most one of them running at a time.
            /// </summary>
            private Stopwatch m_runningTimer;
            /// <summary>
            /// Only one level of history: the timer resumed when the running one is stopped with
            /// startPreviousTimer true.
            /// </summary>
            private Stopwatch m_previousTimer;
            /// <summary>
            /// Kept outside the component map, so GetElapsedMilliseconds never reports it; its
            /// value is read only when a server call's statistics are merged.
            /// </summary>
            private Stopwatch m_serverCallNetworkTimer;

            /// <summary>
            /// Non-null exactly while a server call is being collected;
            /// CollectingServerCallStatistics tests this field.
            /// </summary>
            private ServerCallStatistics m_serverCallStatistics;
            /// <summary>
            /// Reset to zero whenever collection starts and writable only while collecting.
            /// </summary>
            private long m_webServerSerializationTime;

            private ProxyHelper()
            {
                // Don't allow a default instantiation
            }

            internal ProxyHelper(string operationName, Operation parentClass, ProfilerService profilerService)
            {
                m_operationStatistics = OperationStatistics.Create(operationName);
                m_parentClass = parentClass;
                m_profilerService = profilerService;
            }

            public void Dispose()
            {
                // A disabled profiler records nothing, and once ActiveOperation is cleared below,
                // a repeated Dispose skips this block.
                if (m_profilerService.IsEnabled && m_parentClass == m_profilerService.ActiveOperation)
                {
                    // The client timer is stopped without resuming any other timer; any component
                    // timer still running is read at its value so far.
                    StopTimer(TimedComponent.Client, false);
                    // set the time values
                    m_operationStatistics.ActiveNotificationTime += GetElapsedMilliseconds(TimedComponent.ActiveNotification);
                    m_operationStatistics.ClientTaskTime += GetElapsedMilliseconds(TimedComponent.ClientTask);
                    m_operationStatistics.ComPlusTime += GetElapsedMilliseconds(TimedComponent.ComPlus);
                    m_operationStatistics.DatabaseTime += GetElapsedMilliseconds(TimedComponent.Database);
                    // The WebServer component is reported as IsapiTime and, below, the Client
                    // component as SmartClientTime.
                    m_operationStatistics.IsapiTime += GetElapsedMilliseconds(TimedComponent.WebServer);
                    m_operationStatistics.MiddleTierTime += GetElapsedMilliseconds(TimedComponent.MiddleTier);
                    m_operationStatistics.NetworkTime += GetElapsedMilliseconds(TimedComponent.Network);
                    m_operationStatistics.ServerProxyTime += GetElapsedMilliseconds(TimedComponent.ServerProxy);
                    m_operationStatistics.ServerTaskTime += GetElapsedMilliseconds(TimedComponent.ServerTask);
                    // A component never started adds 0, because GetElapsedMilliseconds returns 0
                    // for timers missing from the map.
                    m_operationStatistics.SmartClientTime += GetElapsedMilliseconds(TimedComponent.Client);

                    // Add our stats to the service stats set
                    m_profilerService.AddOperationStatistics(m_operationStatistics);

                    // Remove the reference to our information, so if we are disposed more than once, the stats aren't updated again
                    m_profilerService.ActiveOperation = null;
                }
            }

            public string Name
            {
                get { return m_operationStatistics.Name; }
                set
                {
                    m_operationStatistics.Name = value;
                }
            }

            public long ClientTaskCallCount
            {
                get { return m_operationStatistics.ClientTaskCallCount; }
                set { m_operationStatistics.ClientTaskCallCount = value; }
            }

            public long ServerTaskCallCount
            {
                get { return m_operationStatistics.ServerTaskCallCount; }
                set { m_operationStatistics.ServerTaskCallCount = value; }
            }

            public long DatabaseCallCount
            {
                get { return m_operationStatistics.DatabaseCallCount; }
                set { m_operationStatistics.DatabaseCallCount = value; }
            }

            public bool CollectingServerCallStatistics
            {
                get
                {
                    return m_serverCallStatistics != null;
                }
            }

            /// <summary>
            /// Reads return 0 and writes are dropped when no server call is being collected;
            /// NetworkDataReceived and WebServerSerializationTime follow the same rule.
            /// </summary>
            public long NetworkDataSent
            {
                get
                {
                    if (!CollectingServerCallStatistics)
                    {
                        return 0;
                    }

                    return m_serverCallStatistics.NetworkDataSent;
                }
                set
                {
                    if (CollectingServerCallStatistics)
                    {
                        m_serverCallStatistics.NetworkDataSent = value;
                    }
                }
            }

            public long NetworkDataReceived
            {
                get
                {
                    if (!CollectingServerCallStatistics)
                    {
                        return 0;
                    }

                    return m_serverCallStatistics.NetworkDataReceived;
                }
                set
                {
                    if (CollectingServerCallStatistics)
                    {
                        m_serverCallStatistics.NetworkDataReceived = value;
                    }
                }
            }

            public long WebServerSerializationTime
            {
                get
                {
                    if (!CollectingServerCallStatistics)
                    {
                        return 0;
                    }

                    return m_webServerSerializationTime;
                }
                set
                {
                    if (CollectingServerCallStatistics)
                    {
                        m_webServerSerializationTime = value;
                    }
                }
            }

            public void StartTimer(TimedComponent component)
            {
                Stopwatch newTimer;

                // A known component resumes its existing Stopwatch with Start, keeping its earlier
                // elapsed time; starting the component that is already running changes nothing, so
                // m_previousTimer is not overwritten with itself.
                if (m_componentTimerMap.TryGetValue(component, out newTimer))
                {
                    // since this timer was found, restart it if it is not the currently running timer
                    if (m_runningTimer != newTimer)
                    {
                        if (m_runningTimer != null)
                        {
                            m_runningTimer.Stop();
                        }

                        newTimer.Start();
                        m_previousTimer = m_runningTimer;
                        m_runningTimer = newTimer;
                    }
                }
                else
                {
                    // stop the currently running timer
                    if (m_runningTimer != null)
                    {
                        m_runningTimer.Stop();
                    }

                    // create, add and start the new timer
                    newTimer = Stopwatch.StartNew();
                    // StartNew has already started the timer, so only the bookkeeping remains.
                    m_componentTimerMap.Add(component, newTimer);
                    // Example: StartTimer(Client) on an empty map leaves Client running with no
                    // previous; StartTimer(Database) then stops Client, makes it m_previousTimer
                    // and runs Database; StopTimer(Database, true) later resumes Client.
                    m_previousTimer = m_runningTimer;
                    m_runningTimer = newTimer;
                }
            }

            public void StopTimer(TimedComponent component, bool startPreviousTimer)
            {
                Stopwatch timer;

                // Stopping a component that was never started, or one that is not the running
                // timer, changes nothing.
                if (m_componentTimerMap.TryGetValue(component, out timer))
                {
                    // since the timer was found, if it is the running timer stop it
                    if (m_runningTimer == timer)
                    {
                        m_runningTimer.Stop();

                        // restart the previously running timer if desired
                        if (startPreviousTimer && m_previousTimer != null)
                        {
                            // After resuming, m_previousTimer becomes the timer just stopped, so
                            // in the example above a following StopTimer(Client, true) would
                            // resume Database rather than go further back.
                            m_previousTimer.Start();
                            m_runningTimer = m_previousTimer;
                        }
                        else
                        {
                            m_runningTimer = null;
                        }

                        // since the timer found was the running timer, update the previous timer to the running timer
                        m_previousTimer = timer;
                    }
                }
            }

            /// <summary>
            /// If the network timer is already running, neither branch below fires and a repeated
            /// start leaves it untouched; when it exists but is stopped, Restart zeroes its elapsed
            /// time before timing again, unlike component timers, which resume.
            /// </summary>
            public void StartServerCallNetworkTimer()
            {
                // Outside server-call collection this method does nothing.
                if (CollectingServerCallStatistics)
                {
                    // pause the running timer if one is running
                    if (m_runningTimer != null && m_runningTimer != m_serverCallNetworkTimer)
                    {
                        // The paused timer becomes m_previousTimer so that
                        // StopServerCallNetworkTimer(true) can resume it.
                        m_runningTimer.Stop();
                        m_previousTimer = m_runningTimer;
                    }

                    // start the server call network timer
                    if (m_serverCallNetworkTimer != null && !m_serverCallNetworkTimer.IsRunning)
                    {
                        // network timer exists but is not running, so restart it
                        m_serverCallNetworkTimer.Restart();
                        m_runningTimer = m_serverCallNetworkTimer;
                    }
                    else if (m_serverCallNetworkTimer == null)
                    {
                        // need to initialize and start the server call network timer
                        m_serverCallNetworkTimer = Stopwatch.StartNew();
                        m_runningTimer = m_serverCallNetworkTimer;
                    }
                }
            }

            public void StopServerCallNetworkTimer(bool startPreviousTimer)
            {
                // When any of these checks fails the call is a no-op, so
                // StopCollectingServerCallStatistics can call it whatever the timer's state.
                if (CollectingServerCallStatistics && m_serverCallNetworkTimer != null && m_serverCallNetworkTimer.IsRunning)
                {
                    // stop the running timer
                    m_serverCallNetworkTimer.Stop();

                    // depending on the startPreviousTimer parameter, start the previous timer as the new running timer, or set it to null
                    if (startPreviousTimer && m_previousTimer != null)
                    {
                        m_previousTimer.Start();
                        m_runningTimer = m_previousTimer;
                    }
                    else
                    {
                        m_runningTimer = null;
                    }

                    // stopping the server call timer sets the previous timer to that timer
                    m_previousTimer = m_serverCallNetworkTimer;
                }
            }

            /// <summary>
            /// Returns 0 for a component never started; for the running timer the value includes
            /// the span still in progress.
            /// </summary>
            public long GetElapsedMilliseconds(TimedComponent component)
            {
                long result = 0;

                Stopwatch timer;
                if (m_componentTimerMap.TryGetValue(component, out timer))
                {
                    result = timer.ElapsedMilliseconds;
                }

                return result;
            }

            public void StartCollectingServerCallStatistics(string serverCallName)
            {
                // Opening a collection while one is already open first closes the open one with a
                // null reader, so its figures are merged into the operation rather than dropped.
                if (CollectingServerCallStatistics == true)
                {
                    // this should never occur
                    StopCollectingServerCallStatistics(null);
                }

                // create our server call statistics instance
                m_serverCallStatistics = ServerCallStatistics.Create(serverCallName);
                // Each server call starts with zero serialization time; the network timer is not
                // touched here, only by StartServerCallNetworkTimer.
                m_webServerSerializationTime = 0;
            }

            public void StopCollectingServerCallStatistics(StreamReaderHelper serverStatisticsReader)
            {
                // Stopping the network timer with startPreviousTimer true freezes the network time
                // that gets merged and resumes the timer it had paused.
                if (CollectingServerCallStatistics)
                {
                    // ensure our server call network timer is stopped
                    StopServerCallNetworkTimer(true);

                    // Merges the network timer's elapsed milliseconds (0 if it was never created),
                    // the serialization time written while collecting, and the caller's reader.
                    m_serverCallStatistics.MergeStatistics(m_serverCallNetworkTimer != null ? m_serverCallNetworkTimer.ElapsedMilliseconds : 0, m_webServerSerializationTime, serverStatisticsReader);
                    // The finished call's statistics join the operation's before the field is
                    // cleared, which ends collection.
                    m_operationStatistics.AddServerCallStatistics(m_serverCallStatistics);
                    m_serverCallStatistics = null; // clear out our server call statistics
                }
            }
        }

        /// <summary>
        /// Mirrors Operation's internal members so each can forward one to one; Dispose is declared
        /// directly because IHelper does not extend IDisposable.
        /// </summary>
        private interface IHelper
        {
            void Dispose();

            #region Properties
            string Name { get; set; }

            long ClientTaskCallCount { get; set; }
            long ServerTaskCallCount { get; set; }
            long DatabaseCallCount { get; set; }

            bool CollectingServerCallStatistics { get; }
            long NetworkDataSent { get; set; }
            long NetworkDataReceived { get; set; }
            long WebServerSerializationTime { get; set; }
            #endregion Properties

            #region Methods

            void StartTimer(TimedComponent component);

            void StartServerCallNetworkTimer();

            void StopTimer(TimedComponent component, bool startPreviousTimer);

            void StopServerCallNetworkTimer(bool startPreviousTimer);

            long GetElapsedMilliseconds(TimedComponent component);

            void StartCollectingServerCallStatistics(string serverCallName);

            void StopCollectingServerCallStatistics(StreamReaderHelper serverStatisticsReader);

            #endregion Methods
        }
    }
}
