using System;
using System.Reflection;
using log4net;
using Chime.Enums;
using QueueBot.Base;
using QueueBot.Interfaces;
using System.Timers;

namespace QueueBot.Core
{
    public class WaitingMessageTimer : IWaitingMessageTimer
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private Timer WaitTimer { get; set; }
        private ISession Session { get; }


        public int Count { get; private set; }

        public bool IsActive => WaitTimer != null && WaitTimer.Enabled;

        public WaitingMessageTimer(ISession session)
        {
            Session = session;
        }

        public void Start()
        {
            Count = 0;
            // The setting is in seconds; for example 30 gives 30000 ms. A setting of zero or less
            // makes the Timer constructor throw.
            WaitTimer = new Timer( Session.IMQueue.SeekerNotificationInterval * 1000 )
            {
                AutoReset = true 
            };
            WaitTimer.Elapsed += SendWaitMessage;
            WaitTimer?.Start();
        }

        /// <summary>
        /// Async void handler: every exception must be caught here, or it escapes with no caller to
        /// observe it.
        /// </summary>
        private async void SendWaitMessage(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // scheduled to run but don't send unless the queue is open and seeker didn't disconnect in the meantime
            if (Session.InboundConnection != null && Session.State == SessionState.Waiting)
            {
                // While the queue is offline the send is skipped but the timer keeps running.
                if( Session.IMQueue.Online )
                {
                    try
                    {
                        var sysVars = new SystemVariables2( Session );
                        if( Session.IMQueue.ExpertList.AllExpertsAtMaxConcurrent )
                            await Session.SendTextResourceToSeeker( TextResourceTypes.NoExpert_StillWaiting, sysVars );
                        else
                            await Session.SendTextResourceToSeeker( TextResourceTypes.ExpertsAvailable_StillWaiting, sysVars );

                        // Counts only reminders that were sent without an exception.
                        ++Count;
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Session {Session.SessionID}: Exception in {ex.TargetSite.Name}", ex);
                    }
                }
            }
            else
            {
                Stop();
            }
        }

        public void Stop()
        {
            // An Elapsed already queued can still run after Stop; its session-state check covers
            // that case.
            if (WaitTimer != null)
                WaitTimer.Elapsed -= SendWaitMessage;
            WaitTimer?.Stop();
            WaitTimer?.Dispose();
            WaitTimer = null;
        }
    }
}
