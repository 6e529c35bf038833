// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
using System.Net;

namespace RazorEngine.Text
{
    public class HtmlEncodedStringFactory : IEncodedStringFactory
    {
        public string Encode(object value) => WebUtility.HtmlEncode(value?.ToString());
    }
}
