// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
namespace Owin
{
    public static class AppBuilderSecurityExtensions
    {
        internal const string DefaultSignInAsAuthenticationTypeKey = "Microsoft.Owin.Security.Constants.DefaultSignInAsAuthenticationType";

        public static void SetDefaultSignInAsAuthenticationType(this IAppBuilder app, string authenticationType)
        {
            app.Properties[DefaultSignInAsAuthenticationTypeKey] = authenticationType;
        }
    }
}
