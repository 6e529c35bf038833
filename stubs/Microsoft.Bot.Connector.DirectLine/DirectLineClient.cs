// Stand-in for the Microsoft.Bot.Connector.DirectLine package (not served here): only the members Chime calls.
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Microsoft.Bot.Connector.DirectLine
{
    /// <summary>Client of the Direct Line REST API (v3), authenticated by a Direct Line secret or token.</summary>
    public class DirectLineClient
    {
        private static readonly HttpClient Http = new HttpClient();

        private static readonly JsonSerializerSettings SkipNull = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        private readonly string _secretOrToken;

        public DirectLineClient(string secretOrToken)
        {
            _secretOrToken = secretOrToken;
            Conversations = new Conversations(this);
        }

        /// <summary>Base URL given to new clients; settable so that a local stand-in can be used.</summary>
        public static Uri DefaultBaseUri { get; set; } = new Uri("https://directline.botframework.com/");

        public Uri BaseUri { get; set; } = DefaultBaseUri;

        public Conversations Conversations { get; }

        internal async Task<T> SendAsync<T>(HttpMethod method, string path, object body, CancellationToken cancellationToken)
        {
            using (var request = new HttpRequestMessage(method, BaseUri.AbsoluteUri.TrimEnd('/') + "/" + path))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _secretOrToken);
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body, SkipNull), Encoding.UTF8, "application/json");
                }

                using (var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    var content = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"{method} {request.RequestUri} returned {(int)response.StatusCode} {response.ReasonPhrase}: {content}");
                    }

                    return string.IsNullOrEmpty(content) ? default(T) : JsonConvert.DeserializeObject<T>(content);
                }
            }
        }
    }
}
