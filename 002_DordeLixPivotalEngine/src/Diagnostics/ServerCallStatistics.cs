/*
 * Exposes timing and traffic figures for one server call, backed either by a COM statistics event
 * or by values accumulated in memory. The Create overload decides the mode. Given a COM event,
 * SystemHelper reads each figure straight from it and converts COMExceptions. Given only a call
 * name, ProxyHelper starts every figure at zero and grows them through MergeStatistics, which
 * takes the client-measured network time, a web-server serialization time and an optional reader
 * over the server's statistics block. Public properties only forward to the chosen helper, so
 * callers see the same figures whichever mode produced them.
 */
namespace DordeLix.Pivotal.Engine.Diagnostics
{
    #region ServerCallStatistics Class
    /// <summary>
    /// Represents server statistics for a single server call.
    /// </summary>
    /// <remarks>
    /// This class contains the server statistics.  Server statistics can be retrieved from the <see cref="ProfilerService"/>
    /// class after each server call. 
    /// </remarks>
    public class ServerCallStatistics
    {
        #region Data Members

        /// <summary>
        /// Set once by the constructor; the mode never changes afterwards.
        /// </summary>
        private IHelper m_helper;

        #endregion
        
        #region private
        private ServerCallStatistics(global::Pivotal.Interop.Com.IRMTStatisticsEvent call)
        {
            // COM mode. Figures are read live from the event rather than copied here.
            m_helper = new SystemHelper(call);
        }

        private ServerCallStatistics(string serverCallName)
        {
            // In-memory mode. Only the name is supplied; every figure starts at zero.
            m_helper = new ProxyHelper(serverCallName);
        }

        #endregion

        #region internal
        internal static ServerCallStatistics Create(global::Pivotal.Interop.Com.IRMTStatisticsEvent call)
        {
            // A null COM event gives null instead of a wrapper. This lets indexers and enumerators
            // that map events through this method pass nulls along.
            if (call == null)
            {
                return null;
            }

            return new ServerCallStatistics(call);
        }

        /// <summary>
        /// Always builds a new in-memory instance with every figure at zero.
        /// </summary>
        internal static ServerCallStatistics Create(string serverCallName)
        {
            return new ServerCallStatistics(serverCallName);
        }

        /// <summary>
        /// Adds one round trip's figures to the in-memory totals. Repeated calls accumulate, and
        /// the reader may be null when no server statistics are available.
        /// </summary>
        internal void MergeStatistics(long serverCallNetworkTime, long webServerSerializationTime, global::Pivotal.Private.Core.StreamReaderHelper serverStatisticsReader)
        {
            m_helper.MergeStatistics(serverCallNetworkTime, webServerSerializationTime, serverStatisticsReader);
        }

        internal global::Pivotal.Interop.Com.IRMTStatisticsEvent IRMTStatisticsEvent
        {
            get
            {
                // The wrapped COM event in COM mode, and null for in-memory instances.
                return m_helper.IRMTStatisticsEvent;
            }
        }
        #endregion  
      
        #region Public Properties
        /// <summary>
        /// The amount of time (in milliseconds) a server spent waiting on Active Notification actions to complete.
        /// </summary>
        public long ActiveNotificationTime
        {
            get
            {
                // In COM mode each read goes to the COM event, and a failure surfaces as the
                // converted exception rather than as a COMException.
                return m_helper.ActiveNotificationTime;
            }
        }
        /// <summary>
        /// The amount of time (in milliseconds) a server spent inside COM+.
        /// </summary>
        public long ComPlusTime
        {
            get
            {
                return m_helper.ComPlusTime;
            }
        }
        /// <summary>
        /// The amount of time (in milliseconds) a server spent inside Microsoft IIS ISAPI extension.
        /// </summary>
        public long IsapiTime
        {
            get
            {
                return m_helper.IsapiTime;
            }
        }
        /// <summary>
        /// The amount of time in milliseconds it took a server to process a server call.
        /// </summary>
        /// <returns>
        /// A <see cref="System.Int64">system.Int64</see> that represents the amount of time in milliseconds
        /// it took a server to process a server call.
        /// </returns>
        public long MiddleTierTime
        {
            get
            {
                return m_helper.MiddleTierTime;
            }
        }

        /// <summary>
        /// The name of the server call.
        /// </summary>
        public string Name
        {
            get
            {
                return m_helper.Name;
            }
            // In memory the setter replaces the name given to Create.
            internal set
            {
                m_helper.Name = value;
            }
        }

        /// <summary>
        /// The amount of data (in kilobytes) received by the server in response to a server call
        /// </summary>
        public long NetworkDataReceived
        {
            get
            {
                return m_helper.NetworkDataReceived;
            }
            // In memory the setter overwrites whatever MergeStatistics has accumulated. The same
            // holds for NetworkDataSent below.
            internal set
            {
                m_helper.NetworkDataReceived = value;
            }
        }
        /// <summary>
        /// The amount of data (in kilobytes) sent to the server during a server call.
        /// </summary>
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
        /// <summary>
        /// The amount of time (in milliseconds) that requests and responses spent in the network.
        /// </summary>
        public long NetworkTime
        {
            get
            {
                // In memory this is the client-measured network time minus the server-side and
                // serialization time of each merge. It goes below zero if more time is reported
                // than was measured.
                return m_helper.NetworkTime;
            }
        }
        /// <summary>
        /// The amount of time (in milliseconds) a server spent processing server tasks.
        /// </summary>
        public long ServerTaskTime
        {
            get
            {
                return m_helper.ServerTaskTime;
            }
        }
        /// <summary>
        /// The number of server tasks executed during a server call.
        /// </summary>
        public long ServerTaskCallCount
        {
            get
            {
                return m_helper.ServerTaskCallCount;
            }
        }
        /// <summary>
        /// The number of server database calls executed during a server call.
        /// </summary>
        /// <remarks>
        /// This count provides direct correlation to the records left open by a server call.
        /// </remarks>
        public long DatabaseCallCount
        {
            get
            {
                return m_helper.DatabaseCallCount;
            }
        }
        /// <summary>
        /// The amount of time (in milliseconds) a server spent executing SQL statements to a database.
        /// </summary>
        public long DatabaseTime
        {
            get
            {
                return m_helper.DatabaseTime;
            }
        }
        #endregion

        #region SystemHelper Class
        /// <summary>
        /// A read-only view over one COM statistics event. Every getter reads the live property, so
        /// no value is cached here.
        /// </summary>
        class SystemHelper : IHelper
        {
            #region Data Members
            private global::Pivotal.Interop.Com.IRMTStatisticsEvent m_call;
            #endregion

            #region private
            private SystemHelper()
            {
            }
            #endregion

            #region internal
            /// <summary>
            /// Stores the event as given; ServerCallStatistics.Create has already turned a null
            /// event into a null result.
            /// </summary>
            internal SystemHelper(global::Pivotal.Interop.Com.IRMTStatisticsEvent call)
            {
                m_call = call;
            }

            #endregion

            #region IHelper Members
            public void MergeStatistics(long serverCallNetworkTime, long webServerSerializationTime, global::Pivotal.Private.Core.StreamReaderHelper serverStatisticsReader)
            {
                throw new System.NotImplementedException();
            }

            public global::Pivotal.Interop.Com.IRMTStatisticsEvent IRMTStatisticsEvent
            {
                get
                {
                    return m_call;
                }
            }
            #endregion

            #region Public Properties
            public long ActiveNotificationTime
            {
                get
                {
                    try
                    {
                        // ActiveNotificationTime is read from the event's ANMTime property.
                        return m_call.ANMTime;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }
            public long ComPlusTime
            {
                get
                {
                    try
                    {
                        // ComPlusTime is read from the event's COMPlusTime property.
                        return m_call.COMPlusTime;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }
            public long IsapiTime
            {
                get
                {
                    try
                    {
                        // IsapiTime is read from the event's IISISAPITime property.
                        return m_call.IISISAPITime;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }
            public long MiddleTierTime
            {
                get
                {
                    try
                    {
                        return m_call.MiddleTierTime;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }
            public string Name
            {
                get
                {
                    try
                    {
                        return m_call.Name;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }

                }
                set
                {
                    throw new System.NotImplementedException();
                }
            }
            public long NetworkDataReceived
            {
                get
                {
                    try
                    {
                        return m_call.NetworkDataReceived;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
                set
                {
                    throw new System.NotImplementedException();
                }
            }
            public long NetworkDataSent
            {
                get
                {
                    try
                    {
                        return m_call.NetworkDataSent;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
                set
                {
                    throw new System.NotImplementedException();
                }
            }
            public long NetworkTime
            {
                get
                {
                    try
                    {
                        return m_call.NetworkTime;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }
            public long ServerTaskTime
            {
                get
                {
                    try
                    {
                        // The task figures map to the event's script properties: ServerTaskTime to
                        // ServerScriptTime here, and ServerTaskCallCount to ServerScriptCallCount
                        // below.
                        return m_call.ServerScriptTime;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }
            public long ServerTaskCallCount
            {
                get
                {
                    try
                    {
                        return m_call.ServerScriptCallCount;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }
            public long DatabaseCallCount
            {
                get
                {
                    try
                    {
                        // The database figures map to the SQL properties: SQLCallCount here, and
                        // SQLTime below.
                        return m_call.SQLCallCount;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }
            public long DatabaseTime
            {
                get
                {
                    try
                    {
                        return m_call.SQLTime;
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        throw global::Pivotal.Private.Common.COMExceptionConverter.Convert(e);
                    }
                }
            }
            #endregion
        }
        #endregion

        #region ProxyHelper
        /// <summary>
        /// Accumulates one server call's figures in memory. All numeric fields start at zero and
        /// change only through MergeStatistics and the two network-data setters.
        /// </summary>
        class ProxyHelper : IHelper
        {
            #region Data Members
            private long m_activeNotificationTime = 0;
            private long m_comPlusTime = 0;
            private long m_isapiTime = 0;
            private long m_middleTierTime = 0;
            /// <summary>
            /// Set only by the constructor and the Name setter.
            /// </summary>
            private string m_name = null;
            private long m_networkDataReceived = 0;
            private long m_networkDataSent = 0;
            private long m_networkTime = 0;
            private long m_serverTaskTime = 0;
            private long m_serverTaskCallCount = 0;
            private long m_databaseCallCount = 0;
            private long m_databaseTime = 0;
            #endregion

            #region Private
            private ProxyHelper()
            {
            }
            #endregion

            #region Internal
            internal ProxyHelper(string serverCallName)
            {
                m_name = serverCallName;
            }
            #endregion

            #region IHelper Members
            /// <summary>
            /// Folds one round trip into the totals. The sum of NetworkTime and the six server
            /// times grows by exactly serverCallNetworkTime plus the server's reported network
            /// time; everything else only moves time between buckets. Example: start from zeros
            /// with serverCallNetworkTime 100, a reader giving network 5, ISAPI 10, COM+ 20, object
            /// 30, script 5, SQL 15 and notification 0, and serialization 4. Network becomes 105,
            /// then 105 - 80 + 0 = 25, then 21, and ISAPI ends at 14. The buckets then sum to 105 =
            /// 100 + 5.
            /// </summary>
            public void MergeStatistics(long serverCallNetworkTime, long webServerSerializationTime, global::Pivotal.Private.Core.StreamReaderHelper serverStatisticsReader)
            {
                // The client-measured time is added before any server figure is subtracted.
                m_networkTime += serverCallNetworkTime;

                // Without a reader, only the client network time and the serialization adjustment
                // below apply.
                if (serverStatisticsReader != null)
                {
                    // Captured before the reads so that the subtraction below removes only this
                    // call's server time from the network total.
                    long priorServerTime = m_isapiTime + m_comPlusTime + m_middleTierTime + m_serverTaskTime + m_databaseTime + m_activeNotificationTime;
                    // The block is read strictly in sequence. Every ReadInt, including the
                    // discarded ones, advances the reader and must stay in place to keep the later
                    // fields aligned.
                    serverStatisticsReader.ReadInt();  // Request Size
                    serverStatisticsReader.ReadInt();  // Server Task Call Count
                    serverStatisticsReader.ReadInt();  // Database Call Count
                    // The server-reported network time is added to the same total as the client's
                    // own measurement.
                    m_networkTime += serverStatisticsReader.ReadInt();    // Network Time
                    m_isapiTime += serverStatisticsReader.ReadInt();      // Isapi Time
                    m_comPlusTime += serverStatisticsReader.ReadInt();    // COM+ Time
                    m_middleTierTime += serverStatisticsReader.ReadInt(); // Object Time
                    m_serverTaskTime += serverStatisticsReader.ReadInt();       // Script Time
                    m_databaseTime += serverStatisticsReader.ReadInt();   // SQL Time
                    m_activeNotificationTime += serverStatisticsReader.ReadInt(); // ANM Time
                    serverStatisticsReader.ReadInt();                     // IISIsapiTime
                    serverStatisticsReader.ReadInt();                     // COMPlusTime
                    // The call counts are taken from these later positions, not from the values
                    // discarded at the start of the block.
                    m_serverTaskCallCount += serverStatisticsReader.ReadInt();  // ScriptCallCount
                    m_databaseCallCount += serverStatisticsReader.ReadInt();    // SQLCallCount
                    m_networkDataSent += serverStatisticsReader.ReadInt();      // NetworkDataSent
                    m_networkDataReceived += serverStatisticsReader.ReadInt();  // NetworkDataReceived

                    // These subtractions use the accumulated totals, so the server time held before
                    // this call is added back afterwards, leaving only this call's server time
                    // removed from network time.
                    m_networkTime -= m_isapiTime;
                    m_networkTime -= m_comPlusTime;
                    m_networkTime -= m_middleTierTime;
                    m_networkTime -= m_serverTaskTime;
                    m_networkTime -= m_databaseTime;
                    m_networkTime -= m_activeNotificationTime;
                    m_networkTime += priorServerTime;
                }

                // Serialization time is moved out of network time and into ISAPI time, leaving
                // their sum unchanged. This applies even when there is no reader.
                m_isapiTime += webServerSerializationTime;
                m_networkTime -= webServerSerializationTime;
            }

            public global::Pivotal.Interop.Com.IRMTStatisticsEvent IRMTStatisticsEvent
            {
                get
                {
                    // In-memory instances have no COM event behind them.
                    return null;
                }
            }
            #endregion

            #region Public Properties
            public long ActiveNotificationTime
            {
                get
                {
                    return m_activeNotificationTime;
                }
            }
            public long ComPlusTime
            {
                get
                {
                    return m_comPlusTime;
                }
            }
            public long IsapiTime
            {
                get
                {
                    return m_isapiTime;
                }
            }
            public long MiddleTierTime
            {
                get
                {
                    return m_middleTierTime;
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
            }
            public long ServerTaskTime
            {
                get
                {
                    return m_serverTaskTime;
                }
            }
            public long ServerTaskCallCount
            {
                get
                {
                    return m_serverTaskCallCount;
                }
            }
            public long DatabaseCallCount
            {
                get
                {
                    return m_databaseCallCount;
                }
            }
            public long DatabaseTime
            {
                get
                {
                    return m_databaseTime;
                }
            }
            #endregion
        }
        #endregion

        #region IHelper Interface
        /// <summary>
        /// Shared contract for both modes. The setters are reachable only internally through
        /// ServerCallStatistics.
        /// </summary>
        interface IHelper
        {
            void MergeStatistics(long serverCallNetworkTime, long webServerSerializationTime, global::Pivotal.Private.Core.StreamReaderHelper serverStatisticsReader);
            global::Pivotal.Interop.Com.IRMTStatisticsEvent IRMTStatisticsEvent { get;}
            long ActiveNotificationTime { get;}
            long ComPlusTime { get;}
            long IsapiTime { get;}
            long MiddleTierTime { get;}
            string Name { get; set;}
            long NetworkDataReceived { get; set;}
            long NetworkDataSent { get; set;}
            long NetworkTime { get;}
            long ServerTaskTime { get; }
            long ServerTaskCallCount { get; }
            long DatabaseCallCount { get; }
            long DatabaseTime { get;}
        }
        #endregion
    }
    #endregion
}
