// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
namespace Microsoft.AspNet.SignalR.Infrastructure
{
    public interface IConnectionManager
    {
        IHubContext GetHubContext<T>()
            where T : Hub;

        IHubContext<TClient> GetHubContext<T, TClient>()
            where T : Hub
            where TClient : class;
    }
}
