// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System.Net;

namespace Nancy.Extensions
{
    public static class RequestExtensions
    {
        /// <summary>Whether the request came from this machine (a loopback address).</summary>
        public static bool IsLocal(this Request request)
        {
            return IPAddress.TryParse(request.UserHostAddress ?? string.Empty, out var address) && IPAddress.IsLoopback(address);
        }
    }
}
