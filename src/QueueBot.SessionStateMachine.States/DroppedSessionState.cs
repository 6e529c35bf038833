using System.Collections.Generic;
using Chime.Enums;
using Chime.Interviews;
using QueueBot.Base;
using DataLayer;
using DataLayer.Eventing;
using System;
using System.Threading.Tasks;

namespace QueueBot.SessionStateMachine.States
{
    /// <summary>
    /// The Dropped state handles the case in which a Seeker is
    /// disconnected prior to connecting to an agent.
    /// Connected to the event queue.
    /// </summary>
    public class DroppedSessionState : ChimeSessionState
    {
        public DroppedSessionState(QueueBot.Interfaces.ISession session, ISessionStateMachine sessionStateMachine) : base(session, sessionStateMachine, SessionState.Dropped)
        {
        }

        public override async Task EnterAsync(SessionState? previousState = null)
        {            
            // The wait clock stops at the drop, just as it stops on connection in the connected
            // state.
            Session.WaitTime.Stop();

            //if the deflection reason was bot resolved, set that as the sys var for the drop message
            //we store this information in the Seeker Data
            try
            {
            // Any non-empty DeflectionReason selects the deflection message over the plain drop
            // message, for example the Timeout or Bot values written by InterviewState.
            var seekerData = Seeker.GetSeekerData();
            if (seekerData.TryGetValue("DeflectionReason", out string deflectionReason) && !string.IsNullOrEmpty(deflectionReason))
            {
                // Each message is sent only if the queue defines that text resource. Otherwise the
                // seeker gets no message at all.
                if (Queue.QueueTextResourceTemplater.HasTextResource(TextResourceTypes.BotDeflected))
                {
                    var sysVars = new SystemVariables2(Session);
                    await Session.SendTextResourceToSeeker(TextResourceTypes.BotDeflected, sysVars);
                }

            }
            else
            {
                if (Queue.QueueTextResourceTemplater.HasTextResource(TextResourceTypes.DroppedMessage))
                {
                    var sysVars = new SystemVariables2(Session);
                    await Session.SendTextResourceToSeeker(TextResourceTypes.DroppedMessage, sysVars);
                }
            }
            }
            finally
            {
            // In a finally block, so the state is logged, the session disconnected and the machine
            // advanced even if reading seeker data or sending the message throws.
            Logger.LogSessionState(SessionState.Dropped);
            await Session.Disconnect(false);   //disconnect silently no LOG
            await NextState();
            }
        }
    }
}
