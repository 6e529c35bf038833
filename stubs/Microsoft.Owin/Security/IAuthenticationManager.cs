// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System.Security.Claims;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security
{
    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; set; }

        Task<AuthenticateResult> AuthenticateAsync(string authenticationType);

        void Challenge(AuthenticationProperties properties, params string[] authenticationTypes);

        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);

        void SignOut(params string[] authenticationTypes);
    }
}
