// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System.Net;

namespace Nancy.Helpers
{
    public static class HttpUtility
    {
        public static string HtmlEncode(string s) => WebUtility.HtmlEncode(s);
    }
}
