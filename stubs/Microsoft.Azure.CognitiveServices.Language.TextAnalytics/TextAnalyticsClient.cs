// Stand-in for the Microsoft.Azure.CognitiveServices.Language.TextAnalytics package (not served here): only the members Chime calls.
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.CognitiveServices.Language.TextAnalytics.Models;
using Microsoft.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Azure.CognitiveServices.Language.TextAnalytics
{
    /// <summary>Calls the Text Analytics v2.1 REST API at Endpoint, signing each request with the credentials.</summary>
    public class TextAnalyticsClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { ContractResolver = new CamelCasePropertyNamesContractResolver(), NullValueHandling = NullValueHandling.Ignore };
        private readonly ServiceClientCredentials _credentials;

        public TextAnalyticsClient(ServiceClientCredentials credentials)
        {
            _credentials = credentials;
        }

        public string Endpoint { get; set; }

        public async Task<SentimentBatchResult> SentimentAsync(bool? showStats = null, MultiLanguageBatchInput multiLanguageBatchInput = null, CancellationToken cancellationToken = default)
        {
            // A null Endpoint fails here with NullReferenceException, whereas the real client
            // first validates it and throws ValidationException.
            var url = Endpoint.TrimEnd('/') + "/text/analytics/v2.1/sentiment" + (showStats.HasValue ? "?showStats=" + showStats.Value.ToString().ToLowerInvariant() : string.Empty);
            var requestContent = JsonConvert.SerializeObject(multiLanguageBatchInput, JsonSettings);
            using (var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(requestContent, Encoding.UTF8, "application/json") })
            {
                await _credentials.ProcessHttpRequestAsync(request, cancellationToken).ConfigureAwait(false);
                using (var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        // In this stub the exception's Body stays unset, whereas the real client
                        // deserializes the error response into Body.
                        throw new ErrorResponseException($"Operation returned an invalid status code '{response.StatusCode}'")
                        {
                            Request = new HttpRequestMessageWrapper(request, requestContent),
                            Response = new HttpResponseMessageWrapper(response, responseContent)
                        };
                    }
                    return JsonConvert.DeserializeObject<SentimentBatchResult>(responseContent, JsonSettings);
                }
            }
        }
    }
}
