// Stand-in for the Microsoft.Azure.CognitiveServices.Language.TextAnalytics package (not served here): only the members Chime calls.
using Microsoft.Rest;

namespace Microsoft.Azure.CognitiveServices.Language.TextAnalytics.Models
{
    public class ErrorResponseException : RestException
    {
        public ErrorResponseException(string message)
            : base(message)
        {
        }

        public HttpRequestMessageWrapper Request { get; set; }
        public HttpResponseMessageWrapper Response { get; set; }
    }
}
