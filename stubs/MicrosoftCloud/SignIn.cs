// Stand-in for Microsoft's cloud: Azure AD sign-in (OpenID Connect metadata, authorization, token and end-session
// endpoints) for the tenant and app registrations in directory.json.
namespace MicrosoftCloud
{
    public static class SignIn
    {
        public static void Map(WebApplication app, CloudDirectory directory)
        {
        }
    }
}
