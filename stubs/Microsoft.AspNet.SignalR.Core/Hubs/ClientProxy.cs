// Stand-in for the Microsoft.AspNet.SignalR.Core package (not served here): only the members Chime calls.
using System;
using System.Dynamic;
using System.Threading.Tasks;

namespace Microsoft.AspNet.SignalR.Hubs
{
    /// <summary>Clients.X.Method(args) on a Hub: sends the call to the selected connections.</summary>
    internal class ClientProxy : DynamicObject
    {
        private readonly Func<string, object[], Task> _send;

        public ClientProxy(Func<string, object[], Task> send)
        {
            _send = send;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            result = _send(binder.Name, args);
            return true;
        }
    }
}
