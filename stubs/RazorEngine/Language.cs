// Stand-in for the RazorEngine package (not served here): only the members Chime calls.
namespace RazorEngine
{
    public enum Language
    {
        CSharp
    }
}
