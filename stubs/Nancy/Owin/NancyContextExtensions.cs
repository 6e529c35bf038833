// Stand-in for Nancy 1.x (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace Nancy.Owin
{
    public static class NancyContextExtensions
    {
        /// <summary>The OWIN environment of the request the context answers.</summary>
        public static IDictionary<string, object> GetOwinEnvironment(this NancyContext context)
            => context.Items.TryGetValue(NancyMiddleware.RequestEnvironmentKey, out var environment) ? environment as IDictionary<string, object> : null;
    }
}
