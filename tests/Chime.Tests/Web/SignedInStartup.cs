using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Chime.Tests.DataLayer;
using Microsoft.Owin;
using Microsoft.Owin.Hosting;
using Owin;

namespace Chime.Tests.Web
{
    /// <summary>
    /// Chime's own OWIN Startup with <see cref="UserName"/> standing where the sign-in puts the user, for the routes
    /// behind the sign-in (the sign-in itself is tested with the Microsoft cloud stand-in).
    /// Start it with <c>WebApp.Start&lt;SignedInStartup&gt;(options)</c>, or with <see cref="Start"/>.
    /// </summary>
    public class SignedInStartup
    {
        /// <summary>
        /// Static, so every server started from this class signs in the same name: the last one
        /// Start set.
        /// </summary>
        public static string UserName;

        /// <summary>Serves Chime at the URL with the administrator who made the test queue signed in.</summary>
        public static IDisposable Start(string url, TestQueue queue)
        {
            UserName = queue.CreatorUri.Substring(4).Split('@')[0];
            var options = new StartOptions();
            options.Urls.Add(url);
            return WebApp.Start<SignedInStartup>(options);
        }

        public void Configuration(IAppBuilder app)
        {
            // Registered before Chime's own Startup so it runs first and the user is already set
            // when Chime's sign-in checks see the request.
            app.Use(typeof(SignedInUser));
            new ChimeSH.Startup.Startup().Configuration(app);
        }

        private class SignedInUser : OwinMiddleware
        {
            public SignedInUser(OwinMiddleware next) : base(next)
            {
            }

            public override Task Invoke(IOwinContext context)
            {
                // A non-empty authentication type makes the identity count as authenticated;
                // without it the principal would be anonymous.
                context.Authentication.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, UserName) }, "Cookies"));
                return Next.Invoke(context);
            }
        }
    }
}
