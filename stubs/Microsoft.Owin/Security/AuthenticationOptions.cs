// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
namespace Microsoft.Owin.Security
{
    public abstract class AuthenticationOptions
    {
        protected AuthenticationOptions(string authenticationType)
        {
            AuthenticationType = authenticationType;
            Description = new AuthenticationDescription { Caption = authenticationType };
        }

        public string AuthenticationType { get; set; }

        public AuthenticationDescription Description { get; set; }
    }
}
