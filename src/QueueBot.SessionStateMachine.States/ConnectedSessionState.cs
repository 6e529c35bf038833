using System;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Chime.Enums;
using Chime.Interviews;
using QueueBot.Base;
using DataLayer;
using log4net;

namespace QueueBot.SessionStateMachine.States
{
    /// <summary>
    /// This is the final state being called by the Agent and facing the Agent
    /// So if Agent wants to speak in the Queue Bot channel it gets displayed to the seeker.
    /// If the seeker wants to speak in the queue bot chanel if gets forwarded to the agent. 
    /// </summary>
    public class ConnectedSessionState : ChimeSessionState
    {
        /// <summary>
        /// Set only at the end of EnterAsync. ConnectionTerminated uses it to tell a drop before
        /// the connection completed from a normal end of a connected chat.
        /// </summary>
        private bool _enteredSuccessfully;
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ConnectedSessionState(QueueBot.Interfaces.ISession session, ISessionStateMachine sessionStateMachine)
            : base(session, sessionStateMachine, SessionState.AgentFacingAgent)
        {
        }

        protected override VirtualAgentType? VirtualAgent => VirtualAgentType.VirtualSeekerFacing;

        /// <summary>
        /// Records the connection and the expert's chat count and hands the seeker
        /// to seeker facing virtual agents, if any.
        /// </summary>
        /// <param name="previousState"></param>
        /// <returns></returns>
        public override async Task EnterAsync(SessionState? previousState = null)
        {
            // Throwing here happens before any session field or chat count changes, so a failed
            // entry leaves ConnectedAt, WaitTime and ChatsToday untouched.
            if (Expert == null)
            {
                throw new InvalidOperationException("Expert is null, cannot enter connected state");
            }

            /* Calculate wait time before we reset the state time */
            Session.ConnectedAt = DateTime.UtcNow;
            Session.WaitTime.Stop(); //needs to wait until the session is connected as this controls when we close the conversation window
            StringBuilder sb = new StringBuilder($"\nQueue {Queue.QueueName} Session {Session.SessionID} Expert {Expert} has accepted seeker {Seeker.SeekerDN}({Seeker.SipUri})\n");
            sb.Append($"\tExpert {Expert.ExpertDN} had {Expert.ChatsToday} chats today\n");
            // The count is raised before the queue is notified, so listeners get the new value.
            // For example, 4 chats before this one means 5 is reported and logged.
            Expert.ChatsToday++;
            Queue.OnChatsPerDayChanged(Expert.ID, Expert.ChatsToday);
            sb.Append($"\tExpert {Expert.ExpertDN} now has {Expert.ChatsToday} chats today");
            Log.Debug(sb.ToString());

            Logger.LogSessionState(SessionState.AgentFacingAgent);
            // Only reached if everything above completed. If any earlier step throws, a later
            // termination is treated as a drop rather than a connected hang-up.
            _enteredSuccessfully = true;

            Log.Debug($"Queue {Queue.QueueName} Session {Session.SessionID} is successfully connected");

            // The broker is invoked only when a seeker facing virtual agent is registered for this
            // queue.
            if (Queue.ExtensionManager.HasVirtualAgentType(VirtualAgentType.VirtualSeekerFacing))
            {
                //Fire-and-forget. The method is guaranteed to return control back to this method.
                ThreadPool.QueueUserWorkItem(async _ =>
                {
                    // The lambda passed to QueueUserWorkItem is async void and nothing awaits it.
                    // An exception that escaped it would be rethrown on a thread pool thread, so
                    // every failure is logged here instead.
                    try
                    {
                        //we have currently no consumer for the T responses
                        await Queue.ExtensionManager.BrokerIncomingSeekerToPluginManager(Session, VirtualAgentType.VirtualSeekerFacing, Session.GetPreviousSessionState());
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception in " + ex.TargetSite.Name + ": " + ex.Message, ex);
                    }
                });
            }
        }

        public override async Task ConnectionTerminated(bool bySeeker)
        {
            try
            {
                // EnterAsync did not finish, so the seeker never counted as connected and goes to
                // Dropped instead of the normal next state.
                if (!_enteredSuccessfully)
                {
                    //we died trying to get onto the connected node!
                    Log.Warn($"Queue {Queue.QueueName} Session {Session.SessionID}: Seeker ({Seeker.SipUri}) dropped while connecting to expert");
                    await ChangeState(SessionState.Dropped);
                    return;
                }

                StringBuilder sb = new StringBuilder($"\nQueue {Queue.QueueName} Session {Session.SessionID}: Connection Terminated\n");
                sb.AppendLine($"\tSeekerInitiated: {bySeeker}");
                sb.Append("\tCall ended with seeker: " + Seeker.SeekerDN + " (" + Seeker.SipUri + ")");
                Log.Debug(sb.ToString());
                // Only a seeker hang-up is announced to the agent. An agent-side end sends nothing
                // here.
                if (bySeeker)
                {
                    await Session.SendTextResourceToAgent(TextResourceTypes.SeekerHangUp, new SystemVariables2(Session));
                }

                // The extension manager is told about the disconnect before the state machine
                // moves on.
                await Queue.ExtensionManager.SeekerDisconnected(Session.SessionID, VirtualAgentType.VirtualSeekerFacing);
                await NextState();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed. If a step above throws, NextState is not
                // reached from here.
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
            }
        }
    }
}
