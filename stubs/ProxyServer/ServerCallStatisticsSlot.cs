// Stands in for the business server's statistics of one method call: what it writes into the connection-info slot when the caller profiles.
using Pivotal.Private.Core;

namespace Pivotal.ProxyServer
{
    /// <summary>
    /// The slot's bytes, in the order ServerCallStatistics.MergeStatistics reads them (sixteen ints). The in-memory
    /// server makes no onward network, COM+, script, SQL or notification calls, so those figures are 0; its time is
    /// split between the endpoint (ISAPI) and the method itself (object time).
    /// </summary>
    internal static class ServerCallStatisticsSlot
    {
        /// <param name="requestSize">Bytes of the request body.</param>
        /// <param name="serverMilliseconds">Milliseconds from the request's arrival to its answer.</param>
        /// <param name="methodMilliseconds">Milliseconds spent in the method, part of serverMilliseconds.</param>
        internal static byte[] Write(int requestSize, long serverMilliseconds, long methodMilliseconds)
        {
            int isapi = (int)(serverMilliseconds - methodMilliseconds), method = (int)methodMilliseconds;
            using (var w = new StreamWriterHelper())
            {
                foreach (int value in new[]
                {
                    requestSize, 0, 0,       // request size, server task calls, database calls
                    0, isapi, 0, method,     // network, ISAPI, COM+, object time
                    0, 0, 0,                 // script, SQL, notification time
                    isapi, 0,                // IIS ISAPI and COM+ time again
                    0, 0, 0, 0,              // script calls, SQL calls, network bytes sent and received
                })
                {
                    w.Write(value);
                }
                return w.ToArray(false);
            }
        }
    }
}
