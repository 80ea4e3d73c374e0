/*
 * Sends one HTTP request to the search service API and parses the JSON reply into a JObject. The
 * SystemClient given to the constructor is kept and read on every DoRequest call for the server
 * URL, the token credential, the user name and the system name. If DebugServerUrl is set, it
 * replaces the client's server URL for the request. A bearer token is sent when the credential
 * yields an access token; otherwise the request falls back to the current user's default network
 * credentials.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Cache;
using Newtonsoft.Json.Linq;
using Pivotal.Interop.ADODBLib;
using DordeLix.Pivotal.Engine.Common;

namespace DordeLix.Pivotal.Engine.ServerProxy
{
    public class InsightSearchSystemClient
    {
        #region private attributes

        private SystemClient _systemClient;

        private const string SEARCHSERVICEAPIURI = "SearchService/api";
        #endregion private attributes

        #region public properties

        /// <summary>
        /// When non-null, DoRequest uses this instead of the SystemClient's ServerUrl, with the
        /// same concatenation rules.
        /// </summary>
        public Uri DebugServerUrl { get; set; }
        #endregion public properties

        #region constructor/destructor

        public InsightSearchSystemClient( SystemClient systemClient )
        {
            #region validate parameters

            if (systemClient == null)
            {
                throw new ArgumentNullException("systemClient");
            }
            #endregion

            _systemClient = systemClient;
           
        }
        #endregion constructor/destructor

        #region public methods

        /// <summary>
        /// The request body is written only for POST or PUT. The whole response is read and parsed
        /// as one JSON object. The result is null when the response stream is null. Failures from
        /// GetResponse, such as a non-success status, reach the caller as exceptions.
        /// </summary>
        public JObject DoRequest(string uri, string paramQueryString, string httpVerb,
                                 string contentType = null, object postData = null)
        {
            JObject resultJson = null;
            HttpWebRequest request = null;


            Uri serverUrl = _systemClient.ServerUrl;

            #region validate parameters

            if (string.IsNullOrEmpty(uri))
            {
                throw new ArgumentNullException("uri");
            }
            if (string.IsNullOrEmpty(httpVerb))
            {
                throw new ArgumentNullException("httpVerb");
            }
             
            #endregion

            // Create the request
            string postDataString = (postData == null ? null : postData.ToString());

            // The "?" is added even when there is no query string, so such URLs end in a bare "?".
            string paramPortion = "?";
            if (!string.IsNullOrEmpty(paramQueryString))
            {
                paramPortion += paramQueryString;
            }

            if (DebugServerUrl != null)
            {
                serverUrl = DebugServerUrl;
            }
           
            request = (HttpWebRequest) WebRequest.Create(new Uri(serverUrl + SEARCHSERVICEAPIURI + uri + paramPortion ));

            // The access token is fetched twice, once to test it and once for the header, both
            // times without forcing a refresh.
            if (_systemClient.TokenCredential != null && _systemClient.TokenCredential.GetValidAccessToken(false) != null)
            {
                request.Headers.Add("Authorization", "bearer " + _systemClient.TokenCredential.GetValidAccessToken(false));
            }
            else
            {
                request.PreAuthenticate = true;
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                request.KeepAlive = true;
                request.UnsafeAuthenticatedConnectionSharing = true;
                // -1 means the wait for the response has no limit; only the stream read/write time
                // is capped below.
                request.Timeout = -1;
                // Specify 300 second timeout for reading the request stream.
                request.ReadWriteTimeout = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;
                // Increase the upload performance since we only send once and wait for a response.
                request.ServicePoint.UseNagleAlgorithm = false;
                // Use the current user's credentials.
                request.Credentials = CredentialCache.DefaultNetworkCredentials;

                // If using a Proxy Server, we should pass our credentials to it.
                if (request.Proxy != null)
                {
                    request.Proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                }
            }

            // These headers go out on both authentication paths, so UserProfile and
            // SystemInformation must be non-null on the client.
            request.Headers.Add("userName", _systemClient.UserProfile.UserName);
            request.Headers.Add("systemName", _systemClient.SystemInformation.SystemName);
            request.Method = httpVerb;
            // Declares an empty body by default; replaced below only when a POST or PUT body is
            // written.
            request.ContentLength = 0;

            if (contentType != null)
            {
                request.ContentType = contentType;
            }
            if (!string.IsNullOrEmpty(postDataString))
            {
                // The verb is compared upper-cased, so "post" also matches. For other verbs,
                // postData is never sent.
                if (httpVerb.ToUpper() == "POST" || httpVerb.ToUpper() == "PUT")
                {
                    // ContentLength must be the UTF-8 byte count, not the character count, and
                    // must be set before GetRequestStream. For example, "é" is one character but
                    // two bytes.
                    var buffer = System.Text.Encoding.UTF8.GetBytes(postDataString);

                    request.ContentLength = buffer.Length;

                    using (var stream = request.GetRequestStream())
                    {
                        stream.Write(buffer, 0, buffer.Length);
                    }
                }
            }

            using (HttpWebResponse response = (HttpWebResponse) request.GetResponse())
            {

                using (Stream responseStream = response.GetResponseStream())
                {
                    if (responseStream != null)
                    {
                        using (var reader = new StreamReader(responseStream))
                        {
                            string jsonString = reader.ReadToEnd();
                            if (jsonString != null)
                            {
                                // An empty or non-object body makes JObject.Parse throw.
                                resultJson = JObject.Parse(jsonString);
                            }
                            else
                            {
                                throw new Exception("Search service returned null data");
                            }
                        }
                    }
                }
            }                

            return resultJson;
            
        }


        #endregion public methods
    }
}
