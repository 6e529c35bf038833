// Stand-in for the Microsoft.Bot.Connector package (not served here): only the members Chime calls.
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Rest;

namespace Microsoft.Bot.Connector.Authentication
{
    /// <summary>Bot credentials: a bearer token goes only to the service URLs trusted with TrustServiceUrl.</summary>
    public abstract class AppCredentials : ServiceClientCredentials
    {
        private static readonly ConcurrentDictionary<string, DateTime> TrustedHosts = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public string MicrosoftAppId { get; set; }

        public static void TrustServiceUrl(string serviceUrl, DateTime expirationTime)
        {
            TrustedHosts[new Uri(serviceUrl).Host] = expirationTime;
        }

        public abstract Task<string> GetTokenAsync(bool forceRefresh = false);

        public override async Task ProcessHttpRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (TrustedHosts.TryGetValue(request.RequestUri.Host, out var expiry) && expiry > DateTime.UtcNow)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetTokenAsync().ConfigureAwait(false));
            }
        }
    }
}
