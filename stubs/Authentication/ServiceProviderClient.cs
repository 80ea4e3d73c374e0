// Stands in for the sign-in service's client: the engine only creates it and hands it back to FreshTokensRequested.
using System;

namespace Pivotal.Authentication.Client
{
    public class ServiceProviderClient
    {
        public ServiceProviderClient(Uri serviceUri, string clientId, string clientSecret)
        {
        }
    }
}
