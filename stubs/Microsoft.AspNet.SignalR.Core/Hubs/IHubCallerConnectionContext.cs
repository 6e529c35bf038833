// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
namespace Microsoft.AspNet.SignalR.Hubs
{
    public interface IHubCallerConnectionContext<T> : IHubConnectionContext<T>
    {
        T Caller { get; }
    }
}
