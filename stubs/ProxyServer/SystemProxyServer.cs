// Stands in for the business server's HTTP endpoints that the engine calls (/epower/rmtre.dll, RNoteSE.dll, SearchService/api), over the in-memory system.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Pivotal.Interop.Com.InMemory;
using Pivotal.Private.Core;

namespace Pivotal.ProxyServer
{
    /// <summary>
    /// A loopback listener answering the "CR" method calls of HTTPProxy: POST /epower/rmtre.dll?{C}{P}.{Class}.{Method},
    /// body: class, method, the arguments as variants (the connection info last); answer: the arguments back, a bool
    /// count, the return value and the error block. Also WebPing (POST rmtre.dll?WebPing), the notification long poll
    /// (GET /ePower/RNoteSE/RNoteSE.dll?{queueId}&amp;{seconds}) and the insight search (SearchService/api/{table}?text=).
    /// </summary>
    public sealed class SystemProxyServer : IDisposable
    {
        private const int E_NOTIMPL = unchecked((int)0x80004001), E_FAIL = unchecked((int)0x80004005);
        private readonly HttpListener m_listener = new HttpListener();
        private readonly ProxySignIn m_signIn = new ProxySignIn();
        private volatile bool m_disposed;

        /// <summary>Listens on the port of the AppSettings key or environment variable "ProxyServer.Port" (ProxyServer_Port).</summary>
        public SystemProxyServer()
            : this(int.Parse(ConfigurationManager.AppSettings["ProxyServer.Port"] ?? Environment.GetEnvironmentVariable("ProxyServer_Port") ?? "8081"))
        {
        }

        public SystemProxyServer(int port)
        {
            Url = new Uri("http://127.0.0.1:" + port + "/");
            m_listener.Prefixes.Add(Url.ToString());
            m_listener.Start();
            new Thread(Listen) { IsBackground = true, Name = "ProxyServer" }.Start();
        }

        public Uri Url { get; }

        public void Dispose()
        {
            m_disposed = true; // Mono's listener still says it is listening once closed
            m_listener.Close();
        }

        private void Listen()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception) when (m_disposed)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        using (HttpListenerResponse response = context.Response)
                        {
                            // Each answer closes its connection: a kept one can be dropped between calls while the client still counts on it.
                            response.KeepAlive = false;
                            Answer(context.Request, response);
                        }
                    }
                    catch (Exception)
                    {
                        // A body that is no method call, or a caller gone: the response is closed unanswered.
                    }
                });
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            string query = request.Url.Query.TrimStart('?');
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            body.Position = 0;

            if (path.Equals("/epower/rmtre.dll", StringComparison.OrdinalIgnoreCase) && query.Equals("WebPing", StringComparison.OrdinalIgnoreCase))
                Write(response, WebPing(body.ToArray()), "application/octet-stream");
            else if (path.Equals("/epower/rmtre.dll", StringComparison.OrdinalIgnoreCase) && query.Length >= 2)
                MethodCall(request, response, query[0] == '1', query[1] == '1', body);
            else if (path.Equals("/epower/RNoteSE/RNoteSE.dll", StringComparison.OrdinalIgnoreCase))
                Write(response, Encoding.UTF8.GetBytes(ProxyNotifications.Wait(query)), "text/xml");
            else if (path.StartsWith("/SearchService/api/", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    MemProfile user = m_signIn.User(request, request.Headers["systemName"], request.Headers["userName"], response);
                    if (user != null)
                        lock (user.System.SyncRoot)
                            Write(response, Encoding.UTF8.GetBytes(ProxyInsight.Search(user, path.Substring(19), request.QueryString["text"])), "application/json");
                }
                catch (COMException e)
                {
                    // Refused, or no such table for this user.
                    response.StatusCode = e.ErrorCode == MemSystem.E_ACCESSDENIED ? 401 : 404;
                }
            }
            else
                response.StatusCode = 404;
        }

        private static void Write(HttpListenerResponse response, byte[] bytes, string contentType)
        {
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>WebPing: each byte of the body back XORed with 0x96.</summary>
        private static byte[] WebPing(byte[] bytes)
        {
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] ^= 0x96;
            return bytes;
        }

        private void MethodCall(HttpListenerRequest request, HttpListenerResponse response, bool compressed, bool profiled, MemoryStream body)
        {
            var served = System.Diagnostics.Stopwatch.StartNew();
            string header = request.Headers["CRM_SYSTEM_NAME"];
            string systemName = string.IsNullOrWhiteSpace(header) ? header : Encoding.Unicode.GetString(Convert.FromBase64String(header));
            if (body.Length == 0)
            {
                // An NTLM negotiation step carries no call.
                if (m_signIn.User(request, systemName, null, response) != null)
                    response.StatusCode = 400;
                return;
            }
            string method;
            object[] args;
            using (var reader = new StreamReaderHelper(body, compressed))
            {
                reader.ReadAsCRString(); // RDReadAccess or RDWriteAccess
                method = reader.ReadAsCRString();
                args = new object[reader.ReadInt()];
                for (int i = 0; i < args.Length; i++)
                    args[i] = reader.ReadAsObject();
            }
            string claimedName = args.Length > 0 && args[args.Length - 1] is byte[] ci ? UserNameOf(ci) : null;

            object result = null;
            Exception error = null;
            var called = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                MemProfile user = m_signIn.User(request, systemName, claimedName, response);
                if (user == null)
                    return; // challenged or refused
                called.Restart();
                lock (user.System.SyncRoot)
                    result = ProxyCalls.Call(user, method, args);
                called.Stop();
            }
            catch (Exception e)
            {
                error = e;
            }
            if (args.Length > 0)
                args[args.Length - 1] = profiled ? ServerCallStatisticsSlot.Write((int)body.Length, served.ElapsedMilliseconds, called.ElapsedMilliseconds) : null; // the connection info slot: the server's statistics when the caller profiles

            using (var writer = new StreamWriterHelper())
            {
                writer.Write(args.Length);
                foreach (object arg in args)
                    writer.WriteAsVariant(arg, false);
                writer.Write(1);
                writer.WriteAsVariant(result, false);
                writer.Write(error != null);
                if (error != null)
                {
                    writer.Write(error is COMException ? ((COMException)error).ErrorCode : error is NotSupportedException ? E_NOTIMPL : E_FAIL);
                    writer.WriteAsCRString(error.Source);
                    writer.WriteAsCRString(error.Message);
                }
                Write(response, writer.ToArray(compressed), "application/octet-stream");
            }
        }

        /// <summary>The user name of the connection info, its first field (SystemProxyHelper.ConnectionInfoToStream).</summary>
        private static string UserNameOf(byte[] connectionInfo)
        {
            using (var reader = new StreamReaderHelper(connectionInfo))
                return reader.ReadAsCRString();
        }
    }
}
