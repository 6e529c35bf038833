// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System;

namespace Nancy.ErrorHandling
{
    /// <summary>Thrown inside a route to end it at once with the given response.</summary>
    public class RouteExecutionEarlyExitException : Exception
    {
        public RouteExecutionEarlyExitException(Response response, string reason = null) : base(reason ?? "Route execution ended early")
        {
            Response = response;
        }

        public Response Response { get; }
    }
}
