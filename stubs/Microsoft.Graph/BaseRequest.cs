// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Graph
{
    /// <summary>One Graph request: the URL of its path, OData query options, and sending it as JSON through the client.</summary>
    public class BaseRequest
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
            Converters = { new EntityConverter() }
        };

        protected readonly Dictionary<string, string> QueryOptions = new Dictionary<string, string>();

        public BaseRequest(string requestUrl, GraphServiceClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; }

        public GraphServiceClient Client { get; }

        protected async Task<HttpResponseMessage> SendAsync(HttpMethod method, object body)
        {
            var url = RequestUrl;
            if (QueryOptions.Count > 0)
            {
                url += (url.Contains("?") ? "&" : "?") + string.Join("&", QueryOptions.Select(o => o.Key + "=" + o.Value));
            }

            var request = new HttpRequestMessage(method, url);
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body, Settings), Encoding.UTF8, "application/json");
            }

            HttpResponseMessage response;
            try
            {
                await Client.AuthenticationProvider.AuthenticateRequestAsync(request);
                // The request is sent once through the HttpClient, with no retry on throttling,
                // unlike the library's default handler pipeline.
                response = await Client.HttpClient.SendAsync(request);
            }
            catch (Exception x)
            {
                throw new ServiceException(new Error { Code = "generalException", Message = "An error occurred sending the request." }, x);
            }

            if (!response.IsSuccessStatusCode)
            {
                var text = await response.Content.ReadAsStringAsync();
                Error error = null;
                try
                {
                    error = JObject.Parse(text)["error"]?.ToObject<Error>(JsonSerializer.Create(Settings));
                }
                catch (JsonException)
                {
                }

                response.Dispose();
                // A body without a readable "error" object becomes an Error coded with the status
                // name and holding the raw text, where the library uses fixed codes such as
                // generalException.
                throw new ServiceException(error ?? new Error { Code = response.StatusCode.ToString(), Message = text }, response.StatusCode);
            }

            return response;
        }

        protected async Task<TResult> SendAsync<TResult>(HttpMethod method, object body)
        {
            using (var response = await SendAsync(method, body))
            {
                var text = await response.Content.ReadAsStringAsync();
                return string.IsNullOrWhiteSpace(text) ? default(TResult) : JsonConvert.DeserializeObject<TResult>(text, Settings);
            }
        }
    }
}
