using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Chime.Enums;
using QueueBot.Interfaces;

namespace QueueBot.Routing
{
    /// <summary>
    /// A way of offering waiting sessions to the queue's agents; the ExpertRouter holds one at a time.
    /// </summary>
    public abstract class RouteMethod : IDisposable
    {
        private bool _disposed;

        protected RouteMethod(IExpertRouter router)
        {
            Router = router ?? throw new ArgumentNullException(nameof(router));
        }

        protected IExpertRouter Router { get; }

        public abstract RouteMethods RouteMethodType { get; }

        /// <summary>
        /// True while this is the router's running method.
        /// </summary>
        public bool IsActive => !_disposed && Router.Running && Router.CurrentRoutingMethod == RouteMethodType;

        public abstract Task<RoutingResult> RouteSession(ISession session);

        public abstract Task PickChat(PickChatArguments args);

        public abstract IEnumerable<ISession> GetWaitingChats();

        /// <summary>
        /// A session is routed while it waits, has not waited longer than the queue allows, and the queue takes chats.
        /// </summary>
        protected bool ShouldContinueRouting(ISession session)
        {
            return IsActive
                   && session.State == SessionState.Waiting
                   && Router.SeekerNotTimedOut(session.WaitTime.Elapsed())
                   && (Router.Info.Online || Router.RoutingSettings.AlwaysOn);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            _disposed = true;
        }
    }
}
