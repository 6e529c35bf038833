// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
using System;
using System.Threading.Tasks;

namespace Microsoft.Owin.Security.Infrastructure
{
    /// <summary>
    /// One request's work for an authentication middleware: answers AuthenticateAsync for its type, may handle the request
    /// itself, and applies sign-in, sign-out and challenge before the headers are sent.
    /// </summary>
    internal abstract class AuthenticationHandler
    {
        private Task<AuthenticationTicket> _ticket;
        private Task _applied;

        protected AuthenticationHandler(IOwinContext context, AuthenticationOptions options)
        {
            Context = context;
            BaseOptions = options;
        }

        protected IOwinContext Context { get; }

        protected AuthenticationOptions BaseOptions { get; }

        public async Task InvokeAsync(OwinMiddleware next)
        {
            var env = Context.Environment;
            var previous = env.TryGetValue(AuthenticationManager.AuthenticateKey, out var hook) ? hook as Func<string, Task<AuthenticateResult>> : null;
            env[AuthenticationManager.AuthenticateKey] = new Func<string, Task<AuthenticateResult>>(async type =>
            {
                if (string.Equals(type, BaseOptions.AuthenticationType, StringComparison.Ordinal))
                {
                    var ticket = await AuthenticateAsync();
                    return ticket?.Identity == null ? null : new AuthenticateResult(ticket.Identity, ticket.Properties, BaseOptions.Description);
                }
                return previous == null ? null : await previous(type);
            });
            Context.Response.OnSendingHeaders(state => ApplyResponseAsync().GetAwaiter().GetResult(), null);
            if (!await InvokeCoreAsync())
            {
                await next.Invoke(Context);
            }
            await ApplyResponseAsync();
        }

        protected Task<AuthenticationTicket> AuthenticateAsync() => _ticket ?? (_ticket = AuthenticateCoreAsync());

        protected virtual Task<AuthenticationTicket> AuthenticateCoreAsync() => Task.FromResult<AuthenticationTicket>(null);

        /// <summary>Returns true when the request has been answered here.</summary>
        protected virtual Task<bool> InvokeCoreAsync() => Task.FromResult(false);

        protected abstract Task ApplyResponseCoreAsync();

        private Task ApplyResponseAsync() => _applied ?? (_applied = ApplyResponseCoreAsync());
    }
}
