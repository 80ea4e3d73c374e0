using System;
using System.IO;
using System.Text;
using System.Net;
using System.Configuration;
using System.Globalization;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Win32;

using Pivotal.Private.Core;
using DordeLix.Pivotal.Engine.Diagnostics;
using DordeLix.Pivotal.Engine.ServerProxy;

namespace Pivotal.Private.Client
{
    /// <summary>
    /// Client side helper class to communicate with a Pivotal LifecycleServer server.
    /// </summary>
    internal static class HTTPProxy
    {
        /// <summary>
        /// Bearer-token overload; the Windows credential is passed as null so the token branch
        /// builds the request.
        /// </summary>
        public static Exception Invoke(string serverName, TokenCredential authenticationAccount, string systemName, bool readAccess, string methodName, out object returnValue,
                                       object[] parameters, bool[] byrefs, ProfilerService profilerService)
        {
            return Invoke(serverName, null, authenticationAccount, systemName, readAccess, methodName, out returnValue, parameters, byrefs, profilerService);
        }

        public static async Task<(object, Exception)> InvokeAsync(string serverName, TokenCredential authenticationAccount, string systemName, bool readAccess, string methodName,
                                                                  object[] parameters, bool[] byrefs, ProfilerService profilerService)
        {
            return await InvokeAsync(serverName, null, authenticationAccount, systemName, readAccess, methodName, parameters, byrefs, profilerService).ConfigureAwait(false);
        }

        /// <summary>
        /// Windows-credential overload; a null credential means the current process identity is
        /// used.
        /// </summary>
        public static Exception Invoke(string serverName, NetworkCredential authenticationAccount, string systemName, bool readAccess, string methodName, out object returnValue,
                                       object[] parameters, bool[] byrefs, ProfilerService profilerService)
        {
            return Invoke(serverName, authenticationAccount, null, systemName, readAccess, methodName, out returnValue, parameters, byrefs, profilerService);
        }

        public static async Task<(object, Exception)> InvokeAsync(string serverName, NetworkCredential authenticationAccount, string systemName, bool readAccess, string methodName,
                                                                  object[] parameters, bool[] byrefs, ProfilerService profilerService)
        {
            return await InvokeAsync(serverName, authenticationAccount, null, systemName, readAccess, methodName, parameters, byrefs, profilerService).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts one serialized method call and returns the server exception instead of throwing
        /// it. Byref parameters are written back into the parameters array from the response.
        /// </summary>
        public static Exception Invoke(string serverName, NetworkCredential authenticationAccount, TokenCredential tokenAuthenticationAccount, string systemName, bool readAccess,
                                       string methodName, out object returnValue, object[] parameters, bool[] byrefs, ProfilerService profilerService)
        {
            if (profilerService == null)
                throw new ArgumentNullException(nameof(profilerService));

            // Read once so that start, stop and the finally block all agree, even if the active
            // operation changes during the call.
            var collectStatistics = profilerService.HasActiveOperation;

            try
            {
                // Collection is started only when no collection is already running, so an outer
                // call keeps ownership of the statistics.
                if (collectStatistics && (!profilerService.ActiveOperation.CollectingServerCallStatistics))
                {
                    profilerService.ActiveOperation.StartCollectingServerCallStatistics(methodName);
                }

                // Check that all array objects going into this call have the same dimension.
                if (parameters.Length != byrefs.Length)
                {
                    throw new ArgumentException("Mismatched number of parameters and byrefs.");
                }

                // Initialize some objects.
                Initialize();

                string requestClassName = readAccess ? "RDReadAccess" : "RDWriteAccess";

                // Serialize everything else in here.
                var methodCallData = MethodCallToByteArray(s_useCompression, requestClassName, methodName, parameters, byrefs);
                if (collectStatistics)
                {
                    profilerService.ActiveOperation.NetworkDataSent = methodCallData.Length;
                }

                // The query packs flags and target, e.g. compression on, profiling off, write
                // access and method "Save" give "10.RDWriteAccess.Save".
                var webRequest = GetHttpWebRequest(serverName, authenticationAccount, tokenAuthenticationAccount, systemName,
                                                   string.Format(CultureInfo.InvariantCulture, "{0}{1}.{2}.{3}", s_useCompression ? 1 : 0, collectStatistics ? 1 : 0, requestClassName, methodName));

                using (var stream = webRequest.GetRequestStream())
                {
                    stream.Write(methodCallData, 0, methodCallData.Length);
                }

                // Note: the "Connect" portion of the time in this next call is skipped because
                // it occurs more than once on the same connection and so I only signal when
                // I have received the first byte.
                if (collectStatistics)
                {
                    profilerService.ActiveOperation.StartServerCallNetworkTimer();
                }

                using (var ms = new MemoryStream())
                {
                    using (var response = (HttpWebResponse)webRequest.GetResponse())
                    {
                        if (collectStatistics)
                        {
                            var serializeTimeHeader = response.GetResponseHeader("Serialize-Time");
                            // A missing or non-numeric Serialize-Time header records 0 instead of
                            // failing the call.
                            profilerService.ActiveOperation.WebServerSerializationTime = (long.TryParse(serializeTimeHeader, NumberStyles.None, CultureInfo.InvariantCulture, out var time)) ? time : 0;
                        }

                        using (var responseStream = response.GetResponseStream())
                        {
                            responseStream.CopyTo(ms);

                            if (collectStatistics)
                            {
                                profilerService.ActiveOperation.StopServerCallNetworkTimer(true);
                                profilerService.ActiveOperation.NetworkDataReceived = ms.Length;
                            }
                        }
                    }

                    // Rewind after copying, otherwise the reader would start at the end of the
                    // buffer.
                    ms.Position = 0;

                    // Read response. Note: Watches profiler serialization/desserialization depending on value of useCompression.
                    Exception resultException = MethodReturnFromStream(ms, parameters, out returnValue, profilerService);

                    if (collectStatistics)
                    {
                        // Add up web call stats from profiling within each web call.
                        if (resultException == null && parameters[parameters.Length - 1] != null)
                        {
                            using (var statisticsReader = new StreamReaderHelper(parameters[parameters.Length - 1] as byte[]))
                            {
                                profilerService.ActiveOperation.StopCollectingServerCallStatistics(statisticsReader);
                            }
                        }
                        else
                        {
                            profilerService.ActiveOperation.StopCollectingServerCallStatistics(null);
                        }
                    }

                    return resultException;
                }
            }
            finally
            {
                // Runs on every path, including exceptions, so a started collection is always
                // stopped.
                if (collectStatistics)
                {
                    profilerService.ActiveOperation.StopCollectingServerCallStatistics(null);
                }
            }
        }

        /// <summary>
        /// Async form of Invoke; returns the return value and the server exception as a tuple
        /// because async methods cannot have out parameters.
        /// </summary>
        public static async Task<(object, Exception)> InvokeAsync(string serverName, NetworkCredential authenticationAccount, TokenCredential tokenAuthenticationAccount, string systemName,
                                                                  bool readAccess, string methodName, object[] parameters, bool[] byrefs, ProfilerService profilerService)
        {
            if (profilerService == null)
                throw new ArgumentNullException(nameof(profilerService));

            var collectStatistics = profilerService.HasActiveOperation;

            try
            {
                if (collectStatistics && (!profilerService.ActiveOperation.CollectingServerCallStatistics))
                {
                    profilerService.ActiveOperation.StartCollectingServerCallStatistics(methodName);
                }

                // Check that all array objects going into this call have the same dimension.
                if (parameters.Length != byrefs.Length)
                {
                    throw new ArgumentException("Mismatched number of parameters and byrefs.");
                }

                // Initialize some objects.
                Initialize();

                string requestClassName = readAccess ? "RDReadAccess" : "RDWriteAccess";

                // Serialize everything else in here.
                var methodCallData = MethodCallToByteArray(s_useCompression, requestClassName, methodName, parameters, byrefs);
                if (collectStatistics)
                {
                    profilerService.ActiveOperation.NetworkDataSent = methodCallData.Length;
                }

                var webRequest = GetHttpWebRequest(serverName, authenticationAccount, tokenAuthenticationAccount, systemName,
                                                   string.Format(CultureInfo.InvariantCulture, "{0}{1}.{2}.{3}", s_useCompression ? 1 : 0, collectStatistics ? 1 : 0, requestClassName, methodName));

                using (var stream = await webRequest.GetRequestStreamAsync().ConfigureAwait(false))
                {
                    await stream.WriteAsync(methodCallData, 0, methodCallData.Length).ConfigureAwait(false);
                }

                // Note: the "Connect" portion of the time in this next call is skipped because
                // it occurs more than once on the same connection and so I only signal when
                // I have received the first byte.
                if (collectStatistics)
                {
                    profilerService.ActiveOperation.StartServerCallNetworkTimer();
                }

                using (var ms = new MemoryStream())
                {
                    using (var response = (HttpWebResponse)(await webRequest.GetResponseAsync().ConfigureAwait(false)))
                    {
                        if (collectStatistics)
                        {
                            var serializeTimeHeader = response.GetResponseHeader("Serialize-Time");
                            profilerService.ActiveOperation.WebServerSerializationTime = long.TryParse(serializeTimeHeader, NumberStyles.None, CultureInfo.InvariantCulture, out var time) ? time : 0;
                        }

                        using (var responseStream = response.GetResponseStream())
                        {
                            await responseStream.CopyToAsync(ms).ConfigureAwait(false);

                            if (collectStatistics)
                            {
                                profilerService.ActiveOperation.StopServerCallNetworkTimer(true);
                                profilerService.ActiveOperation.NetworkDataReceived = ms.Length;
                            }
                        }
                    }

                    ms.Position = 0;

                    // Read response. Note: Watches profiler serialization/desserialization depending on value of useCompression.
                    var resultException = MethodReturnFromStream(ms, parameters, out var returnValue, profilerService);

                    if (collectStatistics)
                    {
                        // Add up web call stats from profiling within each web call.
                        if (resultException == null && parameters[parameters.Length - 1] != null)
                        {
                            // A non-byte[] last parameter becomes null through the as cast.
                            using (var statisticsReader = new StreamReaderHelper(parameters[parameters.Length - 1] as byte[]))
                            {
                                profilerService.ActiveOperation.StopCollectingServerCallStatistics(statisticsReader);
                            }
                        }
                        else
                        {
                            profilerService.ActiveOperation.StopCollectingServerCallStatistics(null);
                        }
                    }

                    return (returnValue, resultException);
                }
            }
            finally
            {
                if (collectStatistics)
                {
                    profilerService.ActiveOperation.StopCollectingServerCallStatistics(null);
                }
            }
        }

        /// <summary>
        /// Double-checked lock so version fields and settings are read only once per process.
        /// </summary>
        private static void Initialize()
        {
            if (!s_initialized)
            {
                lock (s_lock)
                {
                    if (!s_initialized)
                    {
                        // Get the file version info structure.
                        var fileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);

                        // Get version fields.
                        s_versionBuild = fileVersion.FilePrivatePart;
                        s_versionMajor = fileVersion.FileMajorPart;
                        s_versionMinor = fileVersion.FileMinorPart;
                        s_versionRevision = fileVersion.FileBuildPart;

                        // Check for any registry overrides.
                        using (var key = RegistryHelper.LocalMachine.OpenSubKey(@"Software\Pivotal\ePower\LifecycleServer\RMTRE"))
                        {
                            if (key != null)
                            {
                                // The registry value defaults to 1, so only an explicit 0 turns
                                // compression off.
                                var useCompressionValue = (int)key.GetValue("UseCompression", 1);
                                if (useCompressionValue == 0)
                                {
                                    s_useCompression = false;
                                }
                            }
                        }

                        // Raise the maximum number of connections allowed per connection group.
                        ServicePointManager.DefaultConnectionLimit = 200;

                        s_initialized = true;
                    }
                }
            }
        }

        // Service method overload, for local system impersonation or no system loaded but global logon impersonation.
        private static HttpWebRequest GetHttpWebRequest(string serverName, NetworkCredential authenticationAccount, string systemName, string query)
        {
            return GetHttpWebRequest(serverName, authenticationAccount, null, systemName, query);
        }

        // Service method overload, for tokenized Web API authentication Account.
        private static HttpWebRequest GetHttpWebRequest(string serverName, TokenCredential authenticationAccount, string systemName, string query)
        {
            return GetHttpWebRequest(serverName, null, authenticationAccount, systemName, query);
        }

        // Service method overload to enable both local integrated and tokenized authentication.
        private static HttpWebRequest GetHttpWebRequest(string serverName, NetworkCredential authenticationAccount, TokenCredential tokenAuthenticationAccount, string systemName, string query)
        {
            // serverName must be a form UriBuilder accepts; its path and query are replaced.
            var uriBuilder = new UriBuilder(serverName);
            uriBuilder.Path = "/epower/rmtre.dll";
            uriBuilder.Query = query;

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(uriBuilder.Uri);
            httpWebRequest.Method = "POST";
            // Calls are never cached, so every call reaches the server.
            httpWebRequest.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            httpWebRequest.KeepAlive = true;

            var unsafeAuthenticatedConnectionSharing = true;

            if (ConfigurationManager.AppSettings["UnsafeAuthenticatedConnectionSharing"] != null)
            {
                try
                {
                    // A malformed value leaves sharing on, since unsafeAuthenticatedConnectionSharing keeps its default of true.
                    unsafeAuthenticatedConnectionSharing = Convert.ToBoolean(ConfigurationManager.AppSettings["UnsafeAuthenticatedConnectionSharing"]);
                }
                catch (Exception)
                {
                    // Ignore malformed parameter value. Don't log: can't figure out how to do it from here in a way that
                    // suits all customer sites and/or CRM deployment types. Allowing this to crash would be worse than
                    // ignoring it (which is what happens now).
                }
            }

            httpWebRequest.UnsafeAuthenticatedConnectionSharing = unsafeAuthenticatedConnectionSharing;

            // Sent in whole minutes, e.g. UTC+05:30 gives "Offset 330".
            var gmtOffset = TimeZoneInfo.Local.GetUtcOffset(DateTime.Now);
            var userAgentString = string.Format(CultureInfo.InvariantCulture, "Pivotal System Proxy ({0}.{1}.{2}.{3}; Offset {4}; PID {5})",
                                       s_versionMajor, s_versionMinor, s_versionRevision, s_versionBuild, (int)gmtOffset.TotalMinutes, Process.GetCurrentProcess().Id);
            httpWebRequest.UserAgent = userAgentString;
            // No overall timeout; only each read or write on the stream is limited to five minutes
            // (300000 ms).
            httpWebRequest.Timeout = -1;
            httpWebRequest.ReadWriteTimeout = 5 * 60 * 1000;
            httpWebRequest.ServicePoint.UseNagleAlgorithm = false;

            if (tokenAuthenticationAccount != null)
            {
                // Passing false asks the credential for a valid token.
                var token = tokenAuthenticationAccount.GetValidAccessToken(false);
                httpWebRequest.Headers.Add("Authorization", "bearer " + token);

                // Set a unique connection group that is unique per token-based authentication user.
                // Note that the DefaultConnectionLimit field is set to 200 that configures the maximum number of connections allowed per each 
                // connection group where the natural group by would be host:port. This can be further changed by built-in config system in the ARIDE.
                httpWebRequest.ConnectionGroupName = $"VELVATIXProxy_Bearer_{tokenAuthenticationAccount.GetQualifiedIdentity("_")}";
            }
            else
            {
                // Windows sign-in branch: credentials are sent with the request after the first
                // challenge.
                httpWebRequest.PreAuthenticate = true;

                // Credentials will either be a security context, or network credentials
                if (authenticationAccount == null)
                {
                    // Local at server.
                    httpWebRequest.Credentials = CredentialCache.DefaultNetworkCredentials;

                    // Set a unique connection group that is unique per user.
                    // Note that the DefaultConnectionLimit field is set to 200 that configures the maximum number of connections allowed per each 
                    // connection group where the natural group by would be host:port. This can be further changed by built-in config system in the ARIDE.
                    httpWebRequest.ConnectionGroupName = "VELVATIXProxy_Default_" + Environment.UserName;

                    if (httpWebRequest.Proxy != null)
                        httpWebRequest.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                }
                else
                {
                    // Server or debug where explicit credentials supplied.
                    var cache = new CredentialCache();
                    // The same explicit credential is registered for all three Windows schemes, so
                    // whichever one the server offers can be used.
                    cache.Add(uriBuilder.Uri, "Negotiate", authenticationAccount);
                    cache.Add(uriBuilder.Uri, "NTLM", authenticationAccount);
                    cache.Add(uriBuilder.Uri, "Kerberos", authenticationAccount);
                    httpWebRequest.Credentials = cache;

                    // Set a unique connection group that is unique per user.
                    // Note that the DefaultConnectionLimit field is set to 200 that configures the maximum number of connections allowed per each 
                    // connection group where the natural group by would be host:port. This can be further changed by built-in config system in the ARIDE.
                    httpWebRequest.ConnectionGroupName = "VELVATIXProxy_" + authenticationAccount.UserName;

                    if (httpWebRequest.Proxy != null)
                        httpWebRequest.Proxy.Credentials = authenticationAccount;
                }
            }

            // Non-empty names are sent as Base64 of UTF-16 text so any character survives in a
            // header; empty or whitespace names go as they are.
            if (!string.IsNullOrWhiteSpace(systemName))
            {
                // Systems are GUIDs; Global Applicant isn't, and is not Base64 encoded.
                systemName = Convert.ToBase64String(Encoding.Unicode.GetBytes(systemName));
            }

            httpWebRequest.Headers.Add("CRM_SYSTEM_NAME", systemName);

            return httpWebRequest;
        }

        /// <summary>
        /// Reads in server order: parameter count, each parameter, the bool count used for the
        /// exception, the return value, then the exception.
        /// </summary>
        private static Exception MethodReturnFromStream(MemoryStream ms, object[] parameters, out object returnValue, ProfilerService profilerService)
        {
            using (profilerService.StartWorkType(TimedComponent.ServerProxy))
            {
                using (var reader = new StreamReaderHelper(ms, s_useCompression))
                {
                    var numberOfParameters = reader.ReadInt();
                    // Writes into parameters by index, so the server must not return more values
                    // than were sent.
                    for (var i = 0; i < numberOfParameters; i++)
                    {
                        parameters[i] = reader.ReadAsObject();
                    }

                    var boolsUsed = reader.ReadInt();
                    returnValue = reader.ReadAsObject();
                    return reader.ReadAsException(boolsUsed);
                }
            }
        }

        /// <summary>
        /// Layout: class name, method name, parameter count, then each parameter with its byref
        /// flag. A null array is written as count 0.
        /// </summary>
        private static byte[] MethodCallToByteArray(bool useCompression, string className, string methodName, object[] parameters, bool[] byrefs)
        {
            using (var writer = new StreamWriterHelper())
            {
                writer.WriteAsCRString(className);  // Write class name to call (RDRead, RMWrite, etc.)
                writer.WriteAsCRString(methodName); // Write method name to call (ROGetCaption, RORaiseException, etc.)

                if (parameters != null)
                {
                    // Write number of parameters used in array call.
                    writer.Write(parameters.Length);
                    for (var i = 0; i < parameters.Length; i++)
                    {
                        // Convert objects to CR-format.
                        writer.WriteAsVariant(parameters[i], byrefs[i]);
                    }
                }
                else
                {
                    // If parameters unused, write 0.
                    writer.Write(0);
                }

                return writer.ToArray(useCompression);
            }
        }

        private static int s_versionMajor;
        private static int s_versionMinor;
        private static int s_versionRevision;
        private static int s_versionBuild;
        private static bool s_initialized;
        /// <summary>
        /// Default is on; Initialize can only turn it off.
        /// </summary>
        private static bool s_useCompression = true;  // Can be overwritten in registry.
        private static object s_lock = new object();
    }
}
