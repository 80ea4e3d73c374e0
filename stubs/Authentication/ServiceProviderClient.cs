// Stands in for the sign-in service's client: it only names the service it would talk to.
using System;

namespace Pivotal.Authentication.Client
{
    public class ServiceProviderClient
    {
        public ServiceProviderClient(Uri serviceUri, string clientId, string clientSecret)
        {
            ServiceUri = serviceUri;
        }

        public Uri ServiceUri { get; }
    }
}
