// Stands in for the sign-in service's models: the tokens it hands out.
namespace Pivotal.Authentication.Common.Models
{
    public class TokenResponse
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }

    public class AuthenticationResponse
    {
        public TokenResponse Tokens { get; set; }
    }
}
