/*
 * Exposes timing, count and data-volume totals for one operation through a facade whose members
 * all forward to a private IHelper chosen at construction. Create with a COM statistics event
 * gives a read-only view: SystemHelper reads each value from the COM object at call time, converts
 * COMException, and throws NotSupportedException from every setter, AddServerCallStatistics, Merge
 * and Clear. Create with a name gives an in-memory accumulator: ProxyHelper starts at zero and its
 * totals grow through AddServerCallStatistics, one server call at a time, and through Merge, which
 * adds another operation's totals. Because the helper never changes, which members work depends
 * only on which Create built the instance.
 */
using System;

namespace DordeLix.Pivotal.Engine.Diagnostics
{
    /// <summary>
    /// Code outside the assembly can only read these values, because every setter and mutator is
    /// internal, so totals are built up only inside the engine.
    /// </summary>
    public class OperationStatistics
    {
        #region Plumbing

        /// <summary>
        /// Set once by a constructor and never reassigned, so the choice between the COM-backed
        /// helper and the in-memory helper holds for the object's whole life.
        /// </summary>
        private IHelper m_helper;

        /// <summary>
        /// Builds an accumulator whose totals start at zero and whose name is operationName; it is
        /// reached only through Create(string), which turns away null and empty names.
        /// </summary>
        private OperationStatistics(string operationName)
        {
            m_helper = new ProxyHelper(operationName);
        }

        /// <summary>
        /// Wraps a COM statistics event; SystemHelper does the interface cast at once, so a failing
        /// cast surfaces here rather than on a later read.
        /// </summary>
        private OperationStatistics(global::Pivotal.Interop.Com.IRStatisticsEvent operation)
        {
            m_helper = new SystemHelper(operation);
        }

        /// <summary>
        /// Creates a new instance of OperationStatistics.
        /// </summary>
        /// <param name="operation">A system object that represents an operation's statistics.</param>
        /// <returns>A new OperationStatistics or null if operation is null.</returns>
        internal static OperationStatistics Create(global::Pivotal.Interop.Com.IRStatisticsEvent operation)
        {
            // A null COM object yields a null result rather than an empty instance, so callers
            // wrapping a possibly missing COM value must test for null.
            if (operation == null)
            {
                return null;
            }
            else
            {
                return new OperationStatistics(operation);
            }
        }

        /// <summary>
        /// Starts an in-memory accumulator for a named operation; null and empty names both return
        /// null, so a new accumulator always has a non-empty name, though the Name setter and Clear
        /// can change that later.
        /// </summary>
        internal static OperationStatistics Create(string operationName)
        {
            if (String.IsNullOrEmpty(operationName))
            {
                return null;
            }
            else
            {
                return new OperationStatistics(operationName);
            }
        }

        /// <summary>
        /// Returns the wrapped COM object for a COM-backed instance; on an accumulator the
        /// ProxyHelper throws NotSupportedException, so use this only on objects built from a COM
        /// event.
        /// </summary>
        internal global::Pivotal.Interop.Com.IRStatisticsEvent IRStatisticsEvent
        {
            get
            {
                return m_helper.IRStatisticsEvent;
            }
        }

        /// <summary>
        /// Folds one server call into the totals and keeps it in ServerCalls; only accumulators
        /// support this, and a COM-backed instance throws NotSupportedException.
        /// </summary>
        internal void AddServerCallStatistics(ServerCallStatistics serverCallStatistics)
        {
            m_helper.AddServerCallStatistics(serverCallStatistics);
        }

        /// <summary>
        /// Adds the source's numeric totals into this accumulator; ProxyHelper.Merge decides which
        /// values move. A COM-backed target throws NotSupportedException whatever the source is.
        /// </summary>
        internal void Merge(OperationStatistics source)
        {
            m_helper.Merge(source);
        }

        /// <summary>
        /// Resets an accumulator to zero totals, a null name and an empty server-call list so it
        /// can be reused; a COM-backed instance throws.
        /// </summary>
        internal void Clear()
        {
            m_helper.Clear();
        }
        #endregion

        /// <summary>
        /// On a COM-backed instance each read builds a new collection wrapper from the COM object,
        /// so two reads are not the same object; on an accumulator it is the single collection that
        /// AddServerCallStatistics appends to.
        /// </summary>
        public ServerCallStatisticsCollection ServerCalls
        {
            get
            {
                return m_helper.ServerCalls;
            }
        }

        /// <summary>
        /// Every value property from here on has the same shape: public get, internal set, both
        /// forwarded to the helper. The setter works only on accumulators; a COM-backed instance
        /// throws NotSupportedException because its values are read from the COM object on each
        /// get.
        /// </summary>
        public long ActiveNotificationTime
        {
            get
            {
                return m_helper.ActiveNotificationTime;
            }

            internal set
            {
                m_helper.ActiveNotificationTime = value;
            }
        }

        /// <summary>
        /// ClientTaskCallCount, ClientTaskTime, ServerProxyTime and SmartClientTime are not touched
        /// by AddServerCallStatistics, so on an accumulator they change only through their setters,
        /// Merge or Clear.
        /// </summary>
        public long ClientTaskCallCount
        {
            get
            {
                return m_helper.ClientTaskCallCount;
            }

            internal set
            {
                m_helper.ClientTaskCallCount = value;
            }
        }

        public long ClientTaskTime
        {
            get
            {
                return m_helper.ClientTaskTime;
            }

            internal set
            {
                m_helper.ClientTaskTime = value;
            }
        }

        public long ComPlusTime
        {
            get
            {
                return m_helper.ComPlusTime;
            }

            internal set
            {
                m_helper.ComPlusTime = value;
            }
        }

        public long IsapiTime
        {
            get
            {
                return m_helper.IsapiTime;
            }

            internal set
            {
                m_helper.IsapiTime = value;
            }
        }

        /// <summary>
        /// On an accumulator this rises by one for each AddServerCallStatistics call, plus whatever
        /// Merge adds or the setter writes.
        /// </summary>
        public long MiddleTierCallCount
        {
            get
            {
                return m_helper.MiddleTierCallCount;
            }

            internal set
            {
                m_helper.MiddleTierCallCount = value;
            }
        }

        public long MiddleTierTime
        {
            get
            {
                return m_helper.MiddleTierTime;
            }

            internal set
            {
                m_helper.MiddleTierTime = value;
            }
        }

        /// <summary>
        /// For an accumulator this is the name given to Create until the setter changes it or Clear
        /// sets it to null; for a COM-backed instance it is read from the COM event.
        /// </summary>
        public string Name
        {
            get
            {
                return m_helper.Name;
            }

            internal set
            {
                m_helper.Name = value;
            }
        }

        public long NetworkDataReceived
        {
            get
            {
                return m_helper.NetworkDataReceived;
            }

            internal set
            {
                m_helper.NetworkDataReceived = value;
            }
        }

        public long NetworkDataSent
        {
            get
            {
                return m_helper.NetworkDataSent;
            }

            internal set
            {
                m_helper.NetworkDataSent = value;
            }
        }

        public long NetworkTime
        {
            get
            {
                return m_helper.NetworkTime;
            }

            internal set
            {
                m_helper.NetworkTime = value;
            }
        }

        public long ServerProxyTime
        {
            get
            {
                return m_helper.ServerProxyTime;
            }

            internal set
            {
                m_helper.ServerProxyTime = value;
            }
        }

        public long ServerTaskCallCount
        {
            get
            {
                return m_helper.ServerTaskCallCount;
            }

            internal set
            {
                m_helper.ServerTaskCallCount = value;
            }
        }

        public long ServerTaskTime
        {
            get
            {
                return m_helper.ServerTaskTime;
            }

            internal set
            {
                m_helper.ServerTaskTime = value;
            }
        }

        public long SmartClientTime
        {
            get
            {
                return m_helper.SmartClientTime;
            }

            internal set
            {
                m_helper.SmartClientTime = value;
            }
        }

        public long DatabaseCallCount
        {
            get
            {
                return m_helper.DatabaseCallCount;
            }

            internal set
            {
                m_helper.DatabaseCallCount = value;
            }
        }

        public long DatabaseTime
        {
            get
            {
                return m_helper.DatabaseTime;
            }

            internal set
            {
                m_helper.DatabaseTime = value;
            }
        }

        #region System Helper

        /// <summary>
        /// Read-only adapter over the COM statistics event. Getters read the COM object on every
        /// call and cache nothing, so they reflect whatever the COM side holds at that moment. Only
        /// COMException is caught, and it is passed to COMExceptionConverter and replaced by the
        /// exception the converter returns; any other exception propagates as is.
        /// </summary>
        private class SystemHelper : IHelper
        {
            /// <summary>
            /// This is the same object that was passed in, held through the private interface that
            /// every read below goes through; IRStatisticsEvent hands it back as given.
            /// </summary>
            private global::Pivotal.Interop.Com.IPrivate_StatisticsEvent m_operation;

            /// <summary>
            /// Private and empty, so a SystemHelper can only be built from a COM event.
            /// </summary>
            private SystemHelper()
            {
            }

            internal SystemHelper(global::Pivotal.Interop.Com.IRStatisticsEvent operation)
            {
                // The explicit cast runs once, here; a COM object that does not implement this
                // interface throws InvalidCastException, so Create(IRStatisticsEvent) fails rather
                // than returning an instance.
                m_operation = (global::Pivotal.Interop.Com.IPrivate_StatisticsEvent)operation;
            }

            public global::Pivotal.Interop.Com.IRStatisticsEvent IRStatisticsEvent
            {
                get
                {
                    return m_operation;
                }
            }

            public ServerCallStatisticsCollection ServerCalls
            {
                get
                {
                    try
                    {
                        // Builds a new collection wrapper over the COM list returned by
                        // GetMTStatisticsEvents on every read.
                        return ServerCallStatisticsCollection.Create(m_operation.GetMTStatisticsEvents());
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }

            public long ActiveNotificationTime
            {
                get
                {
                    try
                    {
                        // The facade's names differ from the COM members they map to:
                        // ActiveNotificationTime reads ANMTime, ClientTask values read
                        // ClientScript members, IsapiTime reads IISISAPITime, and Database values
                        // read SQL members.
                        return m_operation.ANMTime;
                    }
                    catch(System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    // Values of a COM-backed instance come only from the COM object, so each
                    // setter in this class throws instead of storing anything.
                    throw new NotSupportedException();
                }
            }

            public long ClientTaskCallCount
            {
                get
                {
                    try
                    {
                        return m_operation.ClientScriptCallCount;
                    }
                    catch(System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public long ClientTaskTime
            {
                get
                {
                    try
                    {
                        return m_operation.ClientScriptTime;
                    }
                    catch(System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public long ComPlusTime
            {
                get
                {
                    try
                    {
                        return m_operation.COMPlusTime;
                    }
                    catch(System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public long IsapiTime
            {
                get
                {
                    try
                    {
                        return m_operation.IISISAPITime;
                    }
                    catch(System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public long MiddleTierCallCount
            {
                get
                {
                    try
                    {
                        return m_operation.MiddleTierCallCount;
                    }
                    catch(System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public long MiddleTierTime
            {
                get
                {
                    try
                    {
                        return m_operation.MiddleTierTime;
                    }
                    catch(System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public string Name
            {
                get
                {
                    try
                    {
                        return m_operation.Name;
                    }
                    catch(System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public long NetworkDataReceived
            {
                get
                {
                    try
                    {
                        return m_operation.NetworkDataReceived;
                    }
                    catch(System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public long NetworkDataSent
            {
                get
                {
                    try
                    {
                        return m_operation.NetworkDataSent;
                    }
                    catch(System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public long NetworkTime
            {
                get
                {
                    try
                    {
                        return m_operation.NetworkTime;
                    }
                    catch(System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public long ServerProxyTime
            {
                get
                {
                    try
                    {
                        // ServerProxyTime and SmartClientTime read the private_ members of the
                        // private interface.
                        return m_operation.private_ServerProxyTime;
                    }
                    catch(System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public long ServerTaskCallCount
            {
                get
                {
                    try
                    {
                        // ServerTaskCallCount and ServerTaskTime come from the COM ServerScript
                        // counters.
                        return m_operation.ServerScriptCallCount;
                    }
                    catch(System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public long ServerTaskTime
            {
                get
                {
                    try
                    {
                        return m_operation.ServerScriptTime;
                    }
                    catch(System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }


                set
                {
                    throw new NotSupportedException();
                }
            }

            public long SmartClientTime
            {
                get
                {
                    try
                    {
                        return m_operation.private_SmartClientTime;
                    }
                    catch(System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public long DatabaseCallCount
            {
                get
                {
                    try
                    {
                        // DatabaseCallCount and DatabaseTime map to the COM SQLCallCount and
                        // SQLTime.
                        return m_operation.SQLCallCount;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            public long DatabaseTime
            {
                get
                {
                    try
                    {
                        return m_operation.SQLTime;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }

                set
                {
                    throw new NotSupportedException();
                }
            }

            /// <summary>
            /// A COM-backed instance cannot record further calls, take merged totals or be reset,
            /// so this method, Merge and Clear all throw NotSupportedException.
            /// </summary>
            public void AddServerCallStatistics(ServerCallStatistics serverCallStatistics)
            {
                throw new NotSupportedException();
            }

            public void Merge(OperationStatistics source)
            {
                throw new NotSupportedException();
            }

            public void Clear()
            {
                throw new NotSupportedException();
            }
        }
        #endregion System Helper

        #region Proxy Helper

        /// <summary>
        /// In-memory accumulator for statistics gathered in managed code. Numeric fields start at
        /// the long default of zero and change only by addition in AddServerCallStatistics and
        /// Merge, by direct writes through the setters, or by Clear resetting them.
        /// </summary>
        private class ProxyHelper : IHelper
        {
            /// <summary>
            /// Created in the constructor and never replaced; Clear calls its Clear instead of
            /// assigning a new collection, so the reference handed out by ServerCalls stays the
            /// same object.
            /// </summary>
            private ServerCallStatisticsCollection m_serverCalls;
            private long m_activeNotificationTime;
            private long m_clientTaskCallCount;
            private long m_clientTaskTime;
            private long m_comPlusTime;
            private long m_isapiTime;
            private long m_middleTierCallCount;
            private long m_middleTierTime;
            /// <summary>
            /// The name given at creation or through the setter; null after Clear.
            /// </summary>
            private string m_name;
            private long m_networkDataReceived;
            private long m_networkDataSent;
            private long m_networkTime;
            private long m_serverProxyTime;
            private long m_serverTaskCallCount;
            private long m_serverTaskTime;
            private long m_smartClientTime;
            private long m_databaseCallCount;
            private long m_databaseTime;

            public void Clear()
            {
                // Clears the server-call list first, then zeroes every total and nulls the name;
                // the null name is a state Create(string) itself never produces, because it
                // rejects null names.
                m_serverCalls.Clear();
                m_name = null;
                m_activeNotificationTime = 0;
                m_clientTaskCallCount = 0;
                m_clientTaskTime = 0;
                m_comPlusTime = 0;
                m_isapiTime = 0;
                m_middleTierCallCount = 0;
                m_middleTierTime = 0;
                m_networkDataReceived = 0;
                m_networkDataSent = 0;
                m_networkTime = 0;
                m_serverProxyTime = 0;
                m_serverTaskCallCount = 0;
                m_serverTaskTime = 0;
                m_smartClientTime = 0;
                m_databaseCallCount = 0;
                m_databaseTime = 0;
            }

            public ProxyHelper(string operationName)
            {
                // The server-call collection is created here so ServerCalls and
                // AddServerCallStatistics never meet a null field.
                m_name = operationName;
                m_serverCalls = ServerCallStatisticsCollection.Create();
            }

            /// <summary>
            /// Adds each of the source's sixteen numeric totals to the matching field; Name and the
            /// server-call list are not copied, so the source's calls do not appear in ServerCalls.
            /// A COM-backed source is read through COM and can throw partway, leaving earlier
            /// fields already updated. A null source throws NullReferenceException at the first
            /// read, before any field changes. Merging an instance into itself doubles each value,
            /// for example a ServerTaskTime of 40 becomes 80.
            /// </summary>
            public void Merge(OperationStatistics sourceStatistics)
            {
                // Add the totals of the source operation to this one.
                m_activeNotificationTime = m_activeNotificationTime + sourceStatistics.ActiveNotificationTime;
                // Plain long additions with no range check, so negative values in the source lower
                // the total.
                m_clientTaskCallCount = m_clientTaskCallCount + sourceStatistics.ClientTaskCallCount;
                m_clientTaskTime = m_clientTaskTime + sourceStatistics.ClientTaskTime;
                m_comPlusTime = m_comPlusTime + sourceStatistics.ComPlusTime;
                m_isapiTime = m_isapiTime + sourceStatistics.IsapiTime;
                m_middleTierCallCount = m_middleTierCallCount + sourceStatistics.MiddleTierCallCount;
                m_middleTierTime = m_middleTierTime + sourceStatistics.MiddleTierTime;
                m_networkDataReceived = m_networkDataReceived + sourceStatistics.NetworkDataReceived;
                m_networkDataSent = m_networkDataSent + sourceStatistics.NetworkDataSent;
                m_networkTime = m_networkTime + sourceStatistics.NetworkTime;
                m_serverProxyTime = m_serverProxyTime + sourceStatistics.ServerProxyTime;
                m_serverTaskCallCount = m_serverTaskCallCount + sourceStatistics.ServerTaskCallCount;
                m_serverTaskTime = m_serverTaskTime + sourceStatistics.ServerTaskTime;
                m_smartClientTime = m_smartClientTime + sourceStatistics.SmartClientTime;
                m_databaseCallCount = m_databaseCallCount + sourceStatistics.DatabaseCallCount;
                m_databaseTime = m_databaseTime + sourceStatistics.DatabaseTime;
            }

            /// <summary>
            /// Folds in one server call: eleven totals are added from it, while
            /// ClientTaskCallCount, ClientTaskTime, ServerProxyTime and SmartClientTime stay
            /// unchanged. MiddleTierCallCount rises by exactly one per call. Example: starting from
            /// zero, calls with MiddleTierTime 30 and 50 leave MiddleTierTime at 80 and
            /// MiddleTierCallCount at 2. A null argument throws NullReferenceException at the first
            /// read, before any field changes.
            /// </summary>
            public void AddServerCallStatistics(ServerCallStatistics serverCallStatistics)
            {
                // Merge the server call time.
                m_activeNotificationTime = m_activeNotificationTime + serverCallStatistics.ActiveNotificationTime;
                m_comPlusTime = m_comPlusTime + serverCallStatistics.ComPlusTime;
                m_isapiTime = m_isapiTime + serverCallStatistics.IsapiTime;
                m_middleTierTime = m_middleTierTime + serverCallStatistics.MiddleTierTime;
                m_networkDataReceived = m_networkDataReceived + serverCallStatistics.NetworkDataReceived;
                m_networkDataSent = m_networkDataSent + serverCallStatistics.NetworkDataSent;
                m_networkTime = m_networkTime + serverCallStatistics.NetworkTime;
                m_serverTaskCallCount = m_serverTaskCallCount + serverCallStatistics.ServerTaskCallCount;
                m_serverTaskTime = m_serverTaskTime + serverCallStatistics.ServerTaskTime;
                m_databaseCallCount = m_databaseCallCount + serverCallStatistics.DatabaseCallCount;
                m_databaseTime = m_databaseTime + serverCallStatistics.DatabaseTime;

                // The call is stored only after every total has been read from it; nothing here
                // checks for duplicates, so adding the same object twice counts its values twice.
                m_serverCalls.Add(serverCallStatistics);
                // Each added call counts as one middle-tier call, so MiddleTierCallCount tracks
                // how many calls were added, not a value taken from them.
                m_middleTierCallCount++;
            }

            public global::Pivotal.Interop.Com.IRStatisticsEvent IRStatisticsEvent
            {
                get
                {
                    // An accumulator has no COM object behind it to return.
                    throw new NotSupportedException();
                }
            }

            public ServerCallStatisticsCollection ServerCalls
            {
                get
                {
                    return m_serverCalls;
                }
            }

            /// <summary>
            /// These plain get/set pairs are what the facade's internal setters reach; a set
            /// overwrites the running total, and a later AddServerCallStatistics or Merge adds on
            /// top of the new value.
            /// </summary>
            public long ActiveNotificationTime
            {
                get
                {
                    return m_activeNotificationTime;
                }

                set
                {
                    m_activeNotificationTime = value;
                }
            }

            public long ClientTaskCallCount
            {
                get
                {
                    return m_clientTaskCallCount;
                }

                set
                {
                    m_clientTaskCallCount = value;
                }
            }

            public long ClientTaskTime
            {
                get
                {
                    return m_clientTaskTime;
                }

                set
                {
                    m_clientTaskTime = value;
                }
            }

            public long ComPlusTime
            {
                get
                {
                    return m_comPlusTime;
                }

                set
                {
                    m_comPlusTime = value;
                }
            }

            public long IsapiTime
            {
                get
                {
                    return m_isapiTime;
                }

                set
                {
                    m_isapiTime = value;
                }
            }

            public long MiddleTierCallCount
            {
                get
                {
                    return m_middleTierCallCount;
                }

                set
                {
                    m_middleTierCallCount = value;
                }
            }

            public long MiddleTierTime
            {
                get
                {
                    return m_middleTierTime;
                }

                set
                {
                    m_middleTierTime = value;
                }
            }

            public string Name
            {
                get
                {
                    return m_name;
                }

                set
                {
                    m_name = value;
                }
            }

            public long NetworkDataReceived
            {
                get
                {
                    return m_networkDataReceived;
                }

                set
                {
                    m_networkDataReceived = value;
                }
            }

            public long NetworkDataSent
            {
                get
                {
                    return m_networkDataSent;
                }

                set
                {
                    m_networkDataSent = value;
                }
            }

            public long NetworkTime
            {
                get
                {
                    return m_networkTime;
                }

                set
                {
                    m_networkTime = value;
                }
            }

            public long ServerProxyTime
            {
                get
                {
                    return m_serverProxyTime;
                }

                set
                {
                    m_serverProxyTime = value;
                }
            }

            public long ServerTaskCallCount
            {
                get
                {
                    return m_serverTaskCallCount;
                }

                set
                {
                    m_serverTaskCallCount = value;
                }
            }

            public long ServerTaskTime
            {
                get
                {
                    return m_serverTaskTime;
                }

                set
                {
                    m_serverTaskTime = value;
                }
            }

            public long SmartClientTime
            {
                get
                {
                    return m_smartClientTime;
                }

                set
                {
                    m_smartClientTime = value;
                }
            }

            public long DatabaseCallCount
            {
                get
                {
                    return m_databaseCallCount;
                }

                set
                {
                    m_databaseCallCount = value;
                }
            }

            public long DatabaseTime
            {
                get
                {
                    return m_databaseTime;
                }

                set
                {
                    m_databaseTime = value;
                }
            }

        }

        #endregion Proxy Helper

        #region IHelper Interface

        /// <summary>
        /// Contract shared by both backings. OperationStatistics calls only these members, so a new
        /// backing must implement every one, throwing NotSupportedException where it cannot support
        /// one, as both existing backings do.
        /// </summary>
        private interface IHelper
        {
            ServerCallStatisticsCollection ServerCalls { get; }
            long ActiveNotificationTime { get; set; }
            long ClientTaskCallCount { get; set; }
            long ClientTaskTime { get; set; }
            long ComPlusTime { get; set; }
            long IsapiTime { get; set; }
            long MiddleTierCallCount { get; set; }
            long MiddleTierTime { get; set; }
            string Name { get; set; }
            long NetworkDataReceived { get; set; }
            long NetworkDataSent { get; set; }
            long NetworkTime { get; set; }
            long ServerProxyTime { get; set; }
            long ServerTaskCallCount { get; set; }
            long ServerTaskTime { get; set; }
            long SmartClientTime { get; set; }
            long DatabaseCallCount { get; set; }
            long DatabaseTime { get; set; }


            /// <summary>
            /// Each backing supports only part of this group: IRStatisticsEvent works only on the
            /// COM side, and the three mutators work only on the in-memory side.
            /// </summary>
            global::Pivotal.Interop.Com.IRStatisticsEvent IRStatisticsEvent { get; }
            void AddServerCallStatistics(ServerCallStatistics serverCallStatistics);
            void Merge(OperationStatistics source);
            void Clear();
        }

        #endregion IHelper Interface
    }
}
