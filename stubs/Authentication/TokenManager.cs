// Stands in for the sign-in service's token manager. Claims are read from the access token when it is
// a JWT ("exp", "sub" or "name", "enterprise", "environment"); fresh tokens come from the sign-in service for the
// refresh token, else from FreshTokensRequested.
using System;
using System.Text;
using System.Text.RegularExpressions;
using Pivotal.Authentication.Common.Models;

namespace Pivotal.Authentication.Client
{
    public class TokenManager
    {
        public delegate TokenResponse RequestFreshTokens(ServiceProviderClient authenticationClient, string enterprise, string environment, string user);

        public event RequestFreshTokens FreshTokensRequested;

        private readonly object m_lock = new object();

        public TokenManager(ServiceProviderClient authenticationClient, string accessToken, string refreshToken, bool automaticRefresh)
        {
            AuthenticationClient = authenticationClient;
            AutomaticRefresh = automaticRefresh;
            RefreshThreshold = 300;
            SetTokens(accessToken, refreshToken);
        }

        public ServiceProviderClient AuthenticationClient { get; }
        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        public bool AutomaticRefresh { get; set; }
        // Seconds before expiry at which the token is refreshed.
        public uint RefreshThreshold { get; set; }
        public DateTimeOffset ExpiresUtc { get; private set; }
        public string UserName { get; private set; }
        public string Enterprise { get; private set; }
        public string Environment { get; private set; }

        public DateTimeOffset NextRefreshUtc
        {
            get
            {
                return ExpiresUtc == DateTimeOffset.MaxValue ? ExpiresUtc : ExpiresUtc.AddSeconds(-RefreshThreshold);
            }
        }

        public string GetValidAccessToken(bool forceRefresh)
        {
            if (forceRefresh || (AutomaticRefresh && DateTimeOffset.UtcNow >= NextRefreshUtc))
            {
                return Refresh();
            }
            return AccessToken;
        }

        public string Refresh()
        {
            var handler = FreshTokensRequested;
            TokenResponse tokens = AuthenticationClient?.Refresh(RefreshToken);
            if (tokens == null && handler != null)
            {
                tokens = handler(AuthenticationClient, Enterprise, Environment, UserName);
            }
            if (tokens == null)
            {
                throw new InvalidOperationException("No fresh tokens were supplied.");
            }
            SetTokens(tokens);
            return AccessToken;
        }

        public void SetTokens(TokenResponse tokens)
        {
            if (tokens == null)
            {
                throw new ArgumentNullException("tokens");
            }
            SetTokens(tokens.AccessToken, tokens.RefreshToken);
        }

        public void SetTokens(string accessToken, string refreshToken)
        {
            lock (m_lock)
            {
                SetAccessToken(accessToken);
                RefreshToken = refreshToken;
            }
        }

        public void SetAccessToken(string accessToken)
        {
            lock (m_lock)
            {
                AccessToken = accessToken;
                string payload = DecodePayload(accessToken);
                string exp = Claim(payload, "exp");
                ExpiresUtc = exp == null ? DateTimeOffset.MaxValue : DateTimeOffset.FromUnixTimeSeconds(long.Parse(exp));
                UserName = Claim(payload, "sub") ?? Claim(payload, "name");
                Enterprise = Claim(payload, "enterprise");
                Environment = Claim(payload, "environment");
            }
        }

        public void SetRefreshToken(string refreshToken)
        {
            RefreshToken = refreshToken;
        }

        public string GetQualifiedIdentity(string delimiter)
        {
            return string.Join(delimiter, Enterprise ?? string.Empty, Environment ?? string.Empty, UserName ?? string.Empty);
        }

        internal static string DecodePayload(string token)
        {
            string[] parts = token == null ? new string[0] : token.Split('.');
            if (parts.Length != 3)
            {
                return string.Empty;
            }
            string b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
            }
            catch (FormatException)
            {
                return string.Empty;
            }
        }

        internal static string Claim(string payload, string name)
        {
            Match m = Regex.Match(payload, "\"" + name + "\"\\s*:\\s*(?:\"([^\"]*)\"|(\\d+))");
            return m.Success ? (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value) : null;
        }
    }
}
