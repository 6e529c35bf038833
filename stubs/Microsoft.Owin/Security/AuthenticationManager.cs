// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;

namespace Microsoft.Owin.Security
{
    /// <summary>Leaves challenges, sign-ins and sign-outs in the environment for the authentication middleware to apply.</summary>
    internal class AuthenticationManager : IAuthenticationManager
    {
        internal const string AuthenticateKey = "security.Authenticate";
        internal const string ChallengeKey = "security.Challenge";
        internal const string SignInKey = "security.SignIn";
        internal const string SignOutKey = "security.SignOut";

        private readonly IDictionary<string, object> _env;

        public AuthenticationManager(IDictionary<string, object> env)
        {
            _env = env;
        }

        public ClaimsPrincipal User
        {
            get => _env.TryGetValue("server.User", out var user) && user is IPrincipal p ? p as ClaimsPrincipal ?? new ClaimsPrincipal(p) : null;
            set => _env["server.User"] = value;
        }

        public Task<AuthenticateResult> AuthenticateAsync(string authenticationType)
        {
            return _env.TryGetValue(AuthenticateKey, out var hook) && hook is Func<string, Task<AuthenticateResult>> authenticate
                ? authenticate(authenticationType)
                : Task.FromResult<AuthenticateResult>(null);
        }

        /// <summary>
        /// A second Challenge replaces the first here, whereas Katana merges its authentication
        /// types into the pending challenge; SignIn and SignOut below likewise overwrite rather
        /// than merge.
        /// </summary>
        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            _env["owin.ResponseStatusCode"] = 401;
            _env[ChallengeKey] = new AuthenticationResponse(authenticationTypes, properties);
        }

        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities)
        {
            _env[SignInKey] = new AuthenticationResponse(null, properties) { Identities = identities };
        }

        public void SignOut(params string[] authenticationTypes)
        {
            _env[SignOutKey] = new AuthenticationResponse(authenticationTypes, null);
        }
    }
}
