// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
namespace Microsoft.Owin.Security.Cookies
{
    public enum CookieSecureOption
    {
        SameAsRequest,
        Never,
        Always
    }
}
