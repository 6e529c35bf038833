// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;
using Owin;

namespace Microsoft.Owin.Security.Cookies
{
    /// <summary>
    /// Active cookie authentication: restores the signed-in identity from its protected cookie on every request (server.User),
    /// issues the cookie on SignIn, renews it when sliding, deletes it on SignOut. Long tickets are split into chunk cookies.
    /// </summary>
    internal class CookieAuthenticationMiddleware : OwinMiddleware
    {
        private const int ChunkSize = 4000;
        private readonly CookieAuthenticationOptions _options;
        private readonly DataProtector _protector;

        public CookieAuthenticationMiddleware(OwinMiddleware next, IAppBuilder app, CookieAuthenticationOptions options)
            : base(next)
        {
            _options = options;
            _options.CookieName = _options.CookieName ?? ".AspNet." + options.AuthenticationType;
            _protector = new DataProtector(typeof(CookieAuthenticationMiddleware).FullName, options.AuthenticationType, "v1");
        }

        public override Task Invoke(IOwinContext context) => new Handler(context, this).InvokeAsync(Next);

        private class Handler : AuthenticationHandler
        {
            private readonly CookieAuthenticationMiddleware _owner;
            private AuthenticationTicket _renew;

            public Handler(IOwinContext context, CookieAuthenticationMiddleware owner)
                : base(context, owner._options)
            {
                _owner = owner;
            }

            private CookieAuthenticationOptions Options => _owner._options;

            protected override async Task<bool> InvokeCoreAsync()
            {
                var ticket = await AuthenticateAsync();
                if (ticket != null)
                {
                    var current = Context.Authentication.User;
                    var principal = new ClaimsPrincipal(ticket.Identity);
                    if (current != null)
                    {
                        principal.AddIdentities(current.Identities.Where(i => i.IsAuthenticated));
                    }
                    Context.Authentication.User = principal;
                }
                return false;
            }

            protected override Task<AuthenticationTicket> AuthenticateCoreAsync()
            {
                var cookies = Context.Request.Cookies;
                if (!cookies.TryGetValue(Options.CookieName, out var value))
                {
                    return Task.FromResult<AuthenticationTicket>(null);
                }
                if (value.StartsWith("chunks:") && int.TryParse(value.Substring(7), out var chunks))
                {
                    value = string.Concat(Enumerable.Range(1, chunks).Select(i => cookies.TryGetValue(Options.CookieName + "C" + i, out var chunk) ? chunk : string.Empty));
                }
                var data = _owner._protector.Unprotect(value);
                var ticket = data == null ? null : TicketSerializer.Deserialize(data);
                var now = DateTimeOffset.UtcNow;
                if (ticket == null || ticket.Properties.ExpiresUtc < now)
                {
                    return Task.FromResult<AuthenticationTicket>(null);
                }
                var issued = ticket.Properties.IssuedUtc;
                var expires = ticket.Properties.ExpiresUtc;
                if (Options.SlidingExpiration && ticket.Properties.AllowRefresh != false && issued.HasValue && expires.HasValue && now - issued.Value > expires.Value - now)
                {
                    _renew = ticket;
                }
                return Task.FromResult(ticket);
            }

            /// <summary>
            /// Only sign-in, sign-out and sliding renewal are handled. A 401 passes through
            /// unchanged, whereas Katana's cookie middleware redirects it to LoginPath when one is
            /// set. None of the options' Provider events that Katana raises around these steps
            /// happen here.
            /// </summary>
            protected override Task ApplyResponseCoreAsync()
            {
                var env = Context.Environment;
                var type = Options.AuthenticationType;
                var signIn = AuthenticationResponse.Lookup(env, AuthenticationManager.SignInKey, type, true);
                var signOut = AuthenticationResponse.Lookup(env, AuthenticationManager.SignOutKey, type, true);
                if (signIn != null)
                {
                    var properties = signIn.Properties;
                    properties.IssuedUtc = properties.IssuedUtc ?? DateTimeOffset.UtcNow;
                    properties.ExpiresUtc = properties.ExpiresUtc ?? properties.IssuedUtc + Options.ExpireTimeSpan;
                    WriteCookie(new AuthenticationTicket(signIn.Identities[0], properties));
                }
                else if (signOut != null)
                {
                    DeleteCookie();
                }
                else if (_renew != null)
                {
                    var span = _renew.Properties.ExpiresUtc.Value - _renew.Properties.IssuedUtc.Value;
                    _renew.Properties.IssuedUtc = DateTimeOffset.UtcNow;
                    _renew.Properties.ExpiresUtc = _renew.Properties.IssuedUtc + span;
                    WriteCookie(_renew);
                }
                return Task.FromResult(0);
            }

            private void WriteCookie(AuthenticationTicket ticket)
            {
                var value = _owner._protector.Protect(TicketSerializer.Serialize(ticket));
                var expires = ticket.Properties.IsPersistent ? ticket.Properties.ExpiresUtc?.UtcDateTime : null;
                var chunks = (value.Length + ChunkSize - 1) / ChunkSize;
                var written = chunks == 1 ? new[] { Options.CookieName }
                    : new[] { Options.CookieName }.Concat(Enumerable.Range(1, chunks).Select(i => Options.CookieName + "C" + i)).ToArray();
                DeleteCookie(written);
                if (chunks == 1)
                {
                    Append(Options.CookieName, value, expires);
                    return;
                }
                Append(Options.CookieName, "chunks:" + chunks, expires);
                for (var i = 0; i < chunks; i++)
                {
                    Append(Options.CookieName + "C" + (i + 1), value.Substring(i * ChunkSize, Math.Min(ChunkSize, value.Length - i * ChunkSize)), expires);
                }
            }

            private void DeleteCookie(params string[] keep)
            {
                var old = DateTime.UtcNow.AddYears(-10);
                foreach (var name in Context.Request.Cookies.Keys.Where(k => (k == Options.CookieName || k.StartsWith(Options.CookieName + "C")) && !keep.Contains(k)))
                {
                    Append(name, string.Empty, old);
                }
            }

            private void Append(string name, string value, DateTime? expires)
            {
                var secure = Options.CookieSecure == CookieSecureOption.Always || (Options.CookieSecure == CookieSecureOption.SameAsRequest && Context.Request.IsSecure);
                // Every cookie gets path=/ and no domain. Katana takes both from the CookiePath
                // and CookieDomain options.
                Context.Response.AppendCookie(name, value, expires, secure, Options.CookieHttpOnly);
            }
        }
    }
}
