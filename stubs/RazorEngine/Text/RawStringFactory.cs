// Stand-in for the RazorEngine package (not served here): only the members Chime calls.

namespace RazorEngine.Text
{
    public class RawStringFactory : IEncodedStringFactory
    {
        public string Encode(object value) => value?.ToString();
    }
}
