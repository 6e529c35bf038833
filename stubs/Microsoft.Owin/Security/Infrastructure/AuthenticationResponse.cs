// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace Microsoft.Owin.Security.Infrastructure
{
    /// <summary>A challenge, sign-in or sign-out left in the environment by the authentication manager.</summary>
    internal class AuthenticationResponse
    {
        public AuthenticationResponse(string[] authenticationTypes, AuthenticationProperties properties)
        {
            AuthenticationTypes = authenticationTypes ?? new string[0];
            Properties = properties ?? new AuthenticationProperties();
        }

        public string[] AuthenticationTypes { get; }

        public ClaimsIdentity[] Identities { get; set; }

        public AuthenticationProperties Properties { get; }

        /// <summary>The response meant for the type: naming it, or naming none when the middleware is active.</summary>
        public static AuthenticationResponse Lookup(IDictionary<string, object> env, string key, string authenticationType, bool active)
        {
            // A missing response gives null here even when active; Katana's challenge lookup
            // answers an empty challenge instead.
            if (!env.TryGetValue(key, out var value) || !(value is AuthenticationResponse response))
            {
                return null;
            }
            if (response.Identities != null)
            {
                var identity = response.Identities.FirstOrDefault(i => string.Equals(i.AuthenticationType, authenticationType, StringComparison.Ordinal));
                return identity == null ? null : new AuthenticationResponse(null, response.Properties) { Identities = new[] { identity } };
            }
            return response.AuthenticationTypes.Length == 0 ? (active ? response : null)
                : response.AuthenticationTypes.Contains(authenticationType, StringComparer.Ordinal) ? response : null;
        }
    }
}
