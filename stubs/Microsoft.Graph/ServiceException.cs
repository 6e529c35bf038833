// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System;
using System.Net;

namespace Microsoft.Graph
{
    /// <summary>A Graph request that failed: the error response (with its status code), or the failure to send it.</summary>
    public class ServiceException : Exception
    {
        public ServiceException(Error error, Exception innerException = null)
            : base(error?.ToString(), innerException)
        {
            Error = error;
        }

        public ServiceException(Error error, HttpStatusCode statusCode)
            : this(error)
        {
            StatusCode = statusCode;
        }

        public Error Error { get; }

        public HttpStatusCode StatusCode { get; }
    }
}
