using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using Chime.Enums;
using Chime.Settings;
using DataLayer.Eventing;
using log4net;
using QueueBot.Base;
using QueueBot.Interfaces;
using QueueBot.Teams;

namespace QueueBot.SessionStateMachine.States
{
    public class PostChatSurveyState : ChimeSessionState
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static TimeSpan IdleTimeout => TimeSpan.FromMinutes(ChimeSettings.Engine.PostChatSurveyTimeoutMinutes);
        private System.Timers.Timer? _timeoutTimer;
        private bool _surveyCardSent;

        public override bool PostStateChange => false;


        public PostChatSurveyState(ISession session, ISessionStateMachine stateMachine)
        : base(session, stateMachine, SessionState.PostChatSurveyEnum)
        {
        }

        public override async Task EnterAsync(SessionState? previousState = null)
        {
            TextResourceTypes resourceType = ChooseTextResource(previousState);
            if (!Queue.QueueTextResourceTemplater.HasTextResource(resourceType))
            {
                await NextState();
                return;
            }

            var sysVars = new SystemVariables2(Session);
            await Session.SendTextResourceToSeeker(resourceType, sysVars);
            _surveyCardSent = true;

            if (!Queue.QueueTextResourceTemplater.ExpectsResponse(resourceType, sysVars))
            {
                // Survey card is not expecting a response, so go to next step now
                await NextState();
                return;
            }  

            _timeoutTimer = new System.Timers.Timer();
            _timeoutTimer.Interval = IdleTimeout.TotalMilliseconds;
            _timeoutTimer.AutoReset = false;
            _timeoutTimer.Elapsed += TimeoutTimerOnElapsed;
            _timeoutTimer?.Start();
        }

        private TextResourceTypes ChooseTextResource(SessionState? previousState)
        {
            switch (previousState)
            {
                case SessionState.DeflectStateEnum:
                {
                    // Check if session was deflected immediately without seeker interaction
                    if (SessionWasAutoDeflected())
                    {
                        return TextResourceTypes.PostctsurveyAutoDeflectResourceType;
                    }

                    return TextResourceTypes.PostctsurveyDeflectResourceType;
                }

                default:
                    return TextResourceTypes.PostctsurveyResourceType;
            }
        }

        private bool SessionWasAutoDeflected()
        {
            return Seeker.GetSeekerData().TryGetValue("AutoDeflected", out var wasAutoDeflected)
                   && bool.TryParse(wasAutoDeflected, out bool result) && result;
        }

        private async void TimeoutTimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                DisposeTimer();

                if (Session.State != SessionState.PostChatSurveyEnum)
                    return;

                await NextState();
            }
            catch (Exception ex)
            {
                Log.Error($"Session {Session.SessionID}: Exception in " + ex.TargetSite!.Name, ex);
            }
        }

        public override async Task ReceiveMessage(MessageReceivedEventArgs e)
        {
            if (!_surveyCardSent)
                return;

            if (e.HasFormData)
            {
                UpdateSeekerDataFromFormData(e);
                BotSessionCache.Instance.TryGet(Session.ChatID, out var chat);
                await ((TeamsQueueListener)Queue.QueueListener).HandleSurveyPostback(chat, e.FormData);
                await SendPostChatAcknowledgement();
                DisposeTimer();
                await NextState();
            }
            else
            {
                DisposeTimer();
                await NextState();
            }
        }

        private void DisposeTimer()
        {
            if (_timeoutTimer != null)
            {
                _timeoutTimer.Dispose();
                _timeoutTimer = null;
            }
        }

        private async Task SendPostChatAcknowledgement()
        {
            await Session.SendTextResourceToSeeker(TextResourceTypes.PostchatAckResourceType, new SystemVariables2(Session));
        }
    }
}
