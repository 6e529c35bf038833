// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
namespace Microsoft.Owin.Security
{
    public class AuthenticationDescription
    {
        public string Caption { get; set; }
    }
}
