// Stands in for the sign-in service's client: it exchanges a refresh token for fresh tokens. A refresh token of this
// service is a JWT naming the user ("sub", "enterprise", "environment") with its own "exp"; the access token it issues
// carries the same claims and expires an hour from now.
using System;
using System.Text;
using Pivotal.Authentication.Common.Models;

namespace Pivotal.Authentication.Client
{
    public class ServiceProviderClient
    {
        public ServiceProviderClient(Uri serviceUri, string clientId, string clientSecret)
        {
        }

        private const int AccessTokenLifetime = 3600;

        /// <summary>Fresh tokens for an unexpired refresh token of this service; null when it cannot be used.</summary>
        internal TokenResponse Refresh(string refreshToken)
        {
            string payload = TokenManager.DecodePayload(refreshToken);
            string user = TokenManager.Claim(payload, "sub");
            string exp = TokenManager.Claim(payload, "exp");
            if (user == null || exp == null || DateTimeOffset.FromUnixTimeSeconds(long.Parse(exp)) <= DateTimeOffset.UtcNow)
            {
                return null;
            }
            string claims = string.Format("{{\"sub\":\"{0}\",\"enterprise\":\"{1}\",\"environment\":\"{2}\",\"exp\":{3}}}",
                user, TokenManager.Claim(payload, "enterprise"), TokenManager.Claim(payload, "environment"),
                DateTimeOffset.UtcNow.AddSeconds(AccessTokenLifetime).ToUnixTimeSeconds());
            return new TokenResponse { AccessToken = "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(claims)).TrimEnd('=') + ".", RefreshToken = refreshToken };
        }
    }
}
