// Stands in for the business server's HTTP endpoint (/epower/rmtre.dll) that SystemProxy calls, over the in-memory system.
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Pivotal.Authentication.Client;
using Pivotal.Interop.Com.InMemory;
using Pivotal.Private.Core;

namespace Pivotal.ProxyServer
{
    /// <summary>
    /// A loopback listener answering the "CR" method calls of HTTPProxy: POST /epower/rmtre.dll?{C}{P}.{Class}.{Method},
    /// body: class, method, the arguments as variants (the connection info last); answer: the arguments back, a bool
    /// count, the return value and the error block. The caller signs in with a bearer token naming a user of the system.
    /// </summary>
    public sealed class SystemProxyServer : IDisposable
    {
        private const int E_NOTIMPL = unchecked((int)0x80004001), E_FAIL = unchecked((int)0x80004005);
        private readonly HttpListener m_listener = new HttpListener();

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
                catch (Exception) when (!m_listener.IsListening)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        Answer(context);
                    }
                    catch (Exception)
                    {
                        // A body that is no method call, or a caller gone: the response is closed unanswered.
                    }
                });
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            using (HttpListenerResponse response = context.Response)
            {
                string query = context.Request.Url.Query.TrimStart('?');
                if (!context.Request.Url.AbsolutePath.Equals("/epower/rmtre.dll", StringComparison.OrdinalIgnoreCase) || query.Length < 2)
                {
                    response.StatusCode = 404;
                    return;
                }
                bool compressed = query[0] == '1';
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                body.Position = 0;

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

                object result = null;
                Exception error = null;
                try
                {
                    MemProfile user = SignIn(context.Request);
                    lock (user.System.SyncRoot)
                        result = Call(user, method, args);
                }
                catch (Exception e)
                {
                    error = e;
                }
                if (args.Length > 0)
                    args[args.Length - 1] = null; // the connection info slot: no server statistics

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
                    byte[] bytes = writer.ToArray(compressed);
                    response.ContentType = "application/octet-stream";
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>The system named by the CRM_SYSTEM_NAME header (Base64 of UTF-16), the user named by a valid bearer token.</summary>
        private static MemProfile SignIn(HttpListenerRequest request)
        {
            string header = request.Headers["CRM_SYSTEM_NAME"];
            MemSystem system = MemSystem.Open(string.IsNullOrWhiteSpace(header) ? header : Encoding.Unicode.GetString(Convert.FromBase64String(header)));
            string authorization = request.Headers["Authorization"] ?? string.Empty;
            string token = authorization.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase) ? authorization.Substring(7).Trim() : null;
            var claims = string.IsNullOrEmpty(token) ? null : new TokenManager(null, token, null, false);
            System.Data.DataRow row = claims == null || claims.ExpiresUtc <= DateTimeOffset.UtcNow ? null : MemProfile.FindUser(system, claims.UserName);
            if (row == null)
                throw new COMException("Logon failed: no valid token for a user of this system.", MemSystem.E_ACCESSDENIED);
            return new MemProfile(system, row);
        }

        // Arguments arrive in wire order, the connection info last (see SystemProxyHelper and ClientDataService).
        private static object Call(MemProfile user, string method, object[] args)
        {
            switch (method)
            {
                case "GetServerVersion":
                    return MemSystem.Int(user.System.Info, "Server_Version");
                case "GetProxyStartupInfo":
                    return ProxyStreams.StartupInfo(user);
                case "GetUserProfile":
                    return ProxyStreams.UserProfile(user);
                case "GetTable":
                    return ProxyStreams.Table((MemTable)((MemTables)user.Tables)[args[0]]);
                case "GetForm":
                    return ProxyStreams.Form((MemForm)((MemForms)user.Forms)[args[0]]);
                case "LoadFormData2":
                    // (*direct, *parameters, rowId, templateId, ci): the by-ref slots go back as they came.
                    return ProxyStreams.FormData((MemForm)((MemForms)user.Forms)[args[3]], (byte[])args[2]);
            }
            throw new NotSupportedException("The stand-in server does not serve " + method + ".");
        }
    }
}
