using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin;
using Owin;

namespace Chime.Tests.Web
{
    /// <summary>
    /// Chime's own OWIN Startup with <see cref="UserName"/> standing where the sign-in puts the user, for the routes
    /// behind the sign-in (the sign-in itself is tested with the Microsoft cloud stand-in).
    /// Start it with <c>WebApp.Start&lt;SignedInStartup&gt;(options)</c>.
    /// </summary>
    public class SignedInStartup
    {
        public static string UserName;

        public void Configuration(IAppBuilder app)
        {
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
                context.Authentication.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, UserName) }, "Cookies"));
                return Next.Invoke(context);
            }
        }
    }
}
