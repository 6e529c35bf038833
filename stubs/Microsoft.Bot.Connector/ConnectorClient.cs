// Stand-in for the Microsoft.Bot.Connector package (not served here): only the members Chime calls.
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Bot.Connector.Authentication;
using Microsoft.Bot.Schema;
using Microsoft.Rest;
using Newtonsoft.Json;

namespace Microsoft.Bot.Connector
{
    /// <summary>Client of the Bot Connector REST API (v3) of one channel service URL, authenticated by the bot's credentials.</summary>
    public class ConnectorClient : IConnectorClient, IDisposable
    {
        internal static readonly HttpClient Http = new HttpClient();

        private static readonly JsonSerializerSettings SkipNull = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        public ConnectorClient(Uri baseUri, AppCredentials credentials)
        {
            BaseUri = baseUri;
            Credentials = credentials;
            Conversations = new Conversations(this);
        }

        public Uri BaseUri { get; }

        public AppCredentials Credentials { get; }

        public Conversations Conversations { get; }

        internal async Task<T> SendAsync<T>(HttpMethod method, string path, object body, CancellationToken cancellationToken)
        {
            var request = new HttpRequestMessage(method, BaseUri.AbsoluteUri.TrimEnd('/') + "/" + path);
            string requestJson = null;
            if (body != null)
            {
                requestJson = JsonConvert.SerializeObject(body, SkipNull);
                request.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
            }

            if (Credentials != null)
            {
                await Credentials.ProcessHttpRequestAsync(request, cancellationToken).ConfigureAwait(false);
            }

            using (var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
            {
                var content = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    ErrorResponse error = null;
                    try
                    {
                        error = JsonConvert.DeserializeObject<ErrorResponse>(content ?? string.Empty);
                    }
                    catch (JsonException)
                    {
                    }

                    throw new ErrorResponseException($"Operation returned an invalid status code '{response.StatusCode}'")
                    {
                        Request = new HttpRequestMessageWrapper(request, requestJson),
                        Response = new HttpResponseMessageWrapper(response, content),
                        Body = error ?? new ErrorResponse()
                    };
                }

                return string.IsNullOrEmpty(content) ? default(T) : JsonConvert.DeserializeObject<T>(content);
            }
        }

        /// <summary>
        /// This stub's Dispose does nothing, since it sends through a shared static HttpClient; the
        /// real ConnectorClient is a ServiceClient and disposes the HTTP client it owns.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
