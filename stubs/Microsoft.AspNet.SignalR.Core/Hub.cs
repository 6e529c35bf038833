// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using System;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>A new instance serves each call; public methods of the derived class are callable by clients.</summary>
    public abstract class Hub : IDisposable
    {
        internal HubConnectionManager Manager { get; set; }

        internal string HubName { get; set; }

        public IHubCallerConnectionContext<dynamic> Clients { get; set; }

        public HubCallerContext Context { get; set; }

        public virtual Task OnConnected() => Task.FromResult(0);

        public virtual Task OnDisconnected(bool stopCalled) => Task.FromResult(0);

        public virtual Task OnReconnected() => Task.FromResult(0);

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
