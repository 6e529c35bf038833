// Stand-in for the Microsoft.Bot.Connector package (not served here): only the members Chime calls.
using Microsoft.Rest;

namespace Microsoft.Bot.Schema
{
    /// <summary>A Bot Connector call that returned an error status, with the request, the response and the error body.</summary>
    public class ErrorResponseException : RestException
    {
        public ErrorResponseException(string message) : base(message)
        {
        }

        public HttpRequestMessageWrapper Request { get; set; }

        public HttpResponseMessageWrapper Response { get; set; }

        public ErrorResponse Body { get; set; }
    }
}
