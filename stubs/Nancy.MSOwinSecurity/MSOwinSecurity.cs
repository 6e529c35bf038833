// Stand-in for Nancy.MSOwinSecurity (not served here): only the members Chime calls.
using System;
using System.Security.Claims;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Nancy.Owin;

namespace Nancy.Security
{
    /// <summary>Nancy security over the Katana authentication of the OWIN request environment.</summary>
    public static class MSOwinSecurity
    {
        /// <summary>The authentication manager of the request's OWIN environment; null (or an exception) when Nancy is not hosted on OWIN.</summary>
        public static IAuthenticationManager GetAuthenticationManager(this NancyContext context, bool throwOnNull = true)
        {
            var environment = context.GetOwinEnvironment();
            if (environment == null && throwOnNull)
            {
                throw new InvalidOperationException("The OWIN environment cannot be extracted from NancyContext");
            }
            return environment == null ? null : new OwinContext(environment).Authentication;
        }

        /// <summary>The signed-in user (OWIN server.User), or null.</summary>
        public static ClaimsPrincipal GetMSOwinUser(this NancyContext context) => context.GetAuthenticationManager(false)?.User;

        /// <summary>Answers 401 Unauthorized unless the request has an authenticated user.</summary>
        public static void RequiresMSOwinAuthentication(this INancyModule module)
        {
            module.AddBeforeHookOrExecute(context => context.GetMSOwinUser()?.Identity?.IsAuthenticated == true ? null : (Response)HttpStatusCode.Unauthorized);
        }
    }
}
