/*
 * Holds an access token and a refresh token for an authentication server by wrapping a
 * TokenManager, to which every property and method delegates. Instances come only from the static
 * Create overloads. These accept either a server Uri, from which a new ServiceProviderClient is
 * built, or an existing client, together with raw tokens, a TokenResponse or an
 * AuthenticationResponse. Each overload funnels down to the private constructor. The manager's
 * FreshTokensRequested is routed to this class's own public event, so subscribers can supply
 * replacement tokens.
 */
using Pivotal.Authentication.Client;
using Pivotal.Authentication.Common.Models;
using System;

namespace DordeLix.Pivotal.Engine.ServerProxy
{

    public class TokenCredential
    {
        /// <summary>
        /// Handlers receive the authentication client plus the enterprise, environment and user,
        /// and return the new tokens.
        /// </summary>
        [CLSCompliant(false)]
        public delegate TokenResponse RequestFreshTokens
            (ServiceProviderClient authenticationClient, string enterprise, string environment, string user);

        /// <summary>
        /// With several subscribers, all run, and the multicast call returns only the last
        /// handler's result.
        /// </summary>
        public event RequestFreshTokens FreshTokensRequested;

        /// <summary>
        /// Set by the token-taking constructor; all state lives here, not in this class.
        /// </summary>
        TokenManager m_manager;

        private TokenCredential() { }

        private TokenCredential(ServiceProviderClient client, string accessToken, string refreshToken, bool automaticRefresh = true)
        {
            m_manager = new TokenManager(client, accessToken, refreshToken, automaticRefresh);
            // Subscribes once per instance, so the manager's requests for fresh tokens reach
            // OnFreshTokensRequested.
            m_manager.FreshTokensRequested += OnFreshTokensRequested;
        }

        public static TokenCredential Create(Uri authenticationServerUri, string accessToken, string refreshToken, bool automaticRefresh = true)
        {            
            // A new ServiceProviderClient is built for the given URI on every call. The two null
            // arguments are passed as they stand.
            return new TokenCredential(new ServiceProviderClient(authenticationServerUri, null, null), accessToken, refreshToken, automaticRefresh);     
        }

        [CLSCompliant(false)]
        public static TokenCredential Create(ServiceProviderClient client, string accessToken, string refreshToken, bool automaticRefresh = true)
        {
            return new TokenCredential(client, accessToken, refreshToken, automaticRefresh);
        }

        [CLSCompliant(false)]
        public static TokenCredential Create(Uri authenticationServerUri, TokenResponse tokenResponse, bool automaticRefresh = true)
        {
            if (tokenResponse == null)
            {
                throw new ArgumentNullException("tokenResponse");
            }
            // Unpacks the response's two tokens and chains to the client-based overload. A null
            // response is rejected first with ArgumentNullException.
            return Create(new ServiceProviderClient(authenticationServerUri, null, null), tokenResponse.AccessToken, tokenResponse.RefreshToken, automaticRefresh);
        }

        [CLSCompliant(false)]
        public static TokenCredential Create(ServiceProviderClient client, TokenResponse tokenResponse, bool automaticRefresh = true)
        {
            if (tokenResponse == null)
            {
                throw new ArgumentNullException("tokenResponse");
            }
            return Create(client, tokenResponse.AccessToken, tokenResponse.RefreshToken, automaticRefresh);
        }

        [CLSCompliant(false)]
        public static TokenCredential Create(Uri authenticationServerUri, AuthenticationResponse authenticationResponse, bool automaticRefresh = true)
        {
            if (authenticationResponse == null)
            {
                throw new ArgumentNullException("authenticationResponse");
            }
            // Kept separate from the null check so that a response with no Tokens raises
            // ArgumentException rather than ArgumentNullException.
            if (authenticationResponse.Tokens == null)
            {
                throw new ArgumentException("No tokens found.", "authenticationResponse");
            }
            // Goes through the TokenResponse overload, then the string overload, then the
            // constructor.
            return Create(authenticationServerUri, authenticationResponse.Tokens, automaticRefresh);
        }

        [CLSCompliant(false)]
        public static TokenCredential Create(ServiceProviderClient client, AuthenticationResponse authenticationResponse, bool automaticRefresh = true)
        {
            if (authenticationResponse == null)
            {
                throw new ArgumentNullException("authenticationResponse");
            }
            if (authenticationResponse.Tokens == null)
            {
                throw new ArgumentException("No tokens found.", "authenticationResponse");
            }
            // Like the Uri variant, but reuses the caller's client instead of building a new one.
            return Create(client, authenticationResponse.Tokens, automaticRefresh);
        }

        public string AccessToken
        {
            get
            {
                return m_manager.AccessToken;
            }
        }

        public string RefreshToken
        {
            get
            {
                return m_manager.RefreshToken;
            }
        }

        public bool AutomaticRefresh
        {
            get
            {
                return m_manager.AutomaticRefresh;
            }
            set
            {
                m_manager.AutomaticRefresh = value;
            }
        }

        public DateTimeOffset ExpiresUtc
        {
            get
            {
                return m_manager.ExpiresUtc;
            }
        }

        public DateTimeOffset NextRefreshUtc
        {
            get
            {
                return m_manager.NextRefreshUtc;
            }
        }

        /// <summary>
        /// Marked non-CLS-compliant because uint is not a CLS type; the same applies to the members
        /// that expose ServiceProviderClient or TokenResponse.
        /// </summary>
        [CLSCompliant(false)]
        public uint RefreshThreshold
        {
            get
            {
                return m_manager.RefreshThreshold;
            }
            set
            {
                m_manager.RefreshThreshold = value;
            }
        }

        public string UserName
        {
            get
            {
                return m_manager.UserName;
            }
        }

        public string Enterprise
        {
            get
            {
                return m_manager.Enterprise;
            }
        }

        public string Environment
        {
            get
            {
                return m_manager.Environment;
            }
        }

        [CLSCompliant(false)]
        public ServiceProviderClient AuthenticationClient
        {
            get
            {
                return m_manager.AuthenticationClient;
            }
        }

        #region Public methods

        /// <summary>
        /// With forceRefresh false, the manager decides whether a refresh is needed before
        /// returning the token.
        /// </summary>
        public string GetValidAccessToken(bool forceRefresh = false)
        {
            return m_manager.GetValidAccessToken(forceRefresh);
        }

        public string Refresh()
        {
            return m_manager.Refresh();
        }

        [CLSCompliant(false)]
        public void SetTokens(TokenResponse tokens)
        {
            m_manager.SetTokens(tokens);
        }

        public void SetTokens(string accessToken, string refreshToken)
        {
            m_manager.SetTokens(accessToken, refreshToken);
        }

        public void SetAccessToken(string accessToken)
        {
            m_manager.SetAccessToken(accessToken);
        }

        public void SetRefreshToken(string refreshToken)
        {
            m_manager.SetRefreshToken(refreshToken);
        }

        /// <summary>
        /// The default delimiter is a verbatim string, so it is a single backslash character.
        /// </summary>
        public string GetQualifiedIdentity(string delimiter = @"\")
        {
            return m_manager.GetQualifiedIdentity(delimiter);
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Bridges the manager's callback to the public event. With no subscriber it returns null
        /// to the manager; otherwise it returns the last handler's result.
        /// </summary>
        private TokenResponse OnFreshTokensRequested(ServiceProviderClient authenticationClient, string enterprise, string environment, string user)
        {
            TokenResponse result = null;
            if (FreshTokensRequested != null)
            {
                result = FreshTokensRequested(authenticationClient, enterprise, environment, user);
            }
            return result;
        }
        #endregion
    }

}
