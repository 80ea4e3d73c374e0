/*
 * Measures round-trip time to the server by posting a block of random bytes and checking the
 * echoed reply. The reply must be the payload with each byte XORed against a fixed mask. Send then
 * returns the milliseconds from opening the request stream to finishing the read of the response;
 * any other reply throws InvalidOperationException.
 */
using System;
using System.Text;
using System.Net;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Collections.Generic;

namespace DordeLix.Pivotal.Engine.Diagnostics
{
    #region WebPing Class
    public class WebPing
    {
        #region Private
        private  WebPing() {}
        #endregion

        #region Internal
        internal WebPing(Uri uri, NetworkCredential credential)
        {
            // The path is resolved against the base Uri, so a base whose path lacks a trailing
            // slash loses its last segment.
            m_uri = new Uri(uri, "ePower/rmtre.dll?WebPing");
            m_credential = credential;
        }
        #endregion

        #region Public Methods
        public int Send(int bytes)
        {
            // Accepts sizes from 1 byte up to 1,048,576 bytes.
            if (bytes < 1 || bytes > 1024 * 1024)
            {
                throw new ArgumentException(global::Pivotal.Core.CoreResource.WebPingSizeUnsupported, "bytes");
            }

            var random = new byte[bytes];
            using (var provider = new RNGCryptoServiceProvider()) { provider.GetBytes(random); }

            var request = (HttpWebRequest) WebRequest.Create(m_uri);
            request.Method = "POST";
            // With no credential given, the process's default network credentials are sent, and
            // the proxy receives the same ones.
            request.Credentials = (m_credential == null ? CredentialCache.DefaultNetworkCredentials : m_credential);
            request.UserAgent = string.Format(CultureInfo.InvariantCulture, "Pivotal System Proxy (PID {0})", Process.GetCurrentProcess().Id);
            if (request.Proxy != null) request.Proxy.Credentials = request.Credentials;
            // Nagle is turned off so that small payloads are sent without waiting to be coalesced.
            request.ServicePoint.UseNagleAlgorithm = false;

            byte[] reply = null;
            var sw = new Stopwatch();
            using (var replyStream = new MemoryStream(random.Length))
            {
                // The timing covers connecting, sending and the full read of the response.
                sw.Start();
                using (var requestStream = request.GetRequestStream())
                {
                    requestStream.Write(random, 0, random.Length);
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        responseStream.CopyTo(replyStream);
                        sw.Stop();
                        reply = replyStream.ToArray();
                    }
                }
            }

            if (reply != null && reply.Length == random.Length)
            {
                for (var i = 0; i < random.Length; ++i)
                {
                    // The payload is transformed in place only after it has been sent, so it now
                    // holds the expected echo.
                    random[i] = unchecked((byte) (random[i] ^ 0x96));
                }
                if (reply.SequenceEqual(random))
                {
                    return (int) sw.ElapsedMilliseconds;
                }
            }
            throw new InvalidOperationException(global::Pivotal.Core.CoreResource.WebPingReplyMismatch);
        }
        #endregion

        #region Data Members
        private Uri m_uri;
        private NetworkCredential m_credential;
        #endregion
    }
    #endregion
}
