// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
namespace RazorEngine.Text
{
    public interface IEncodedStringFactory
    {
        string Encode(object value);
    }
}
