// Stand-in for the Katana (Microsoft.Owin) packages (not served here): only the members Chime calls.
namespace Microsoft.Owin.Security.Notifications
{
    public class BaseNotification<TOptions>
    {
        protected BaseNotification(IOwinContext context, TOptions options)
        {
            OwinContext = context;
            Options = options;
        }

        public IOwinContext OwinContext { get; }

        public TOptions Options { get; }

        public OwinRequest Request => OwinContext.Request;

        public OwinResponse Response => OwinContext.Response;

        public NotificationResultState State { get; set; }

        public bool HandledResponse => State == NotificationResultState.HandledResponse;

        public bool Skipped => State == NotificationResultState.Skipped;

        public void HandleResponse() => State = NotificationResultState.HandledResponse;

        public void SkipToNextMiddleware() => State = NotificationResultState.Skipped;
    }
}
