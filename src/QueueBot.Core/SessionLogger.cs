using System;
using System.Reflection;
using DataLayer;
using DataLayer.Eventing;
using log4net;
using QueueBot.Interfaces;
using Chime.Settings;
using Chime.Enums;
using Chime;

namespace QueueBot.Core
{
    /// <summary>
    /// Writes session activity to the database through SessionLoggingData. Apart from
    /// LogSessionStart and the argument checks, database failures are logged and swallowed so the
    /// chat keeps going.
    /// </summary>
    public class SessionLogger : ISessionLogger
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly ISession _session;
        public SessionLogger( ISession session)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
        }

        public void LogExpertMessage(MessageReceivedEventArgs e)
        {
            // MessageId becomes 0 when logging is off, the message is null, or the write failed;
            // the event is posted in every case.
            e.MessageId = LogMessage(e.Message, e.SenderUri, false);
            EventQueue.Instance.PostEvent( e );
        }

        public void LogSeekerMessage(MessageReceivedEventArgs e)
        {
            e.MessageId = LogMessage(e.Message, e.SenderUri, true);
            EventQueue.Instance.PostEvent( e );
        }

        /// <summary>
        /// Returns the stored message's database ID, or 0 whenever nothing was stored.
        /// </summary>
        private int LogMessage(string msg, string senderUri, bool sentBySeeker)
        {
            try
            {
                if (!ChimeSettings.DB.DoNotLogMessages)
                {
                    //we don't log empty messages, but don't move this check before the DoNotLogMessages check
                    if (msg == null) return 0;
               
                    return SessionLoggingData.Instance.LogMessage(_session.SessionID ,senderUri, msg, sentBySeeker);
                }
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
            }

            return 0;
        }

        /// <summary>
        /// Has no try block, so a database failure here reaches the caller.
        /// </summary>
        public void LogSessionStart()
        {
             // The seeker row must be written and its ID set on the seeker before the session is
             // created, because LogCreateSession receives that same seeker object.
             int seekerDBID = SessionLoggingData.Instance.LogCreateOrUpdateSeeker(_session.Seeker);
            _session.Seeker.SetSeekerId(seekerDBID);
            // Every other call in this class keys on SessionID, so they all depend on this having
            // run first.
            _session.SessionID = SessionLoggingData.Instance.LogCreateSession( _session.QueueID, _session.SessionGuid, _session.Seeker);
        }

        public void LogExpertJoin(IExpert expert, DataLayer.DTOs.ExpertResponse reason)
        {
            if (expert == null) throw new ArgumentNullException(nameof(expert));
            Log.Debug($"Expert joined {expert.Uri} session {_session.SessionID} reason={reason}");
            try
            {
                // Wait time is read at the moment of joining. If the timer was already stopped,
                // this is its frozen value.
                SessionLoggingData.Instance.LogExpertAccept(_session.SessionID
                                              , expert.Uri
                                              , _session.WaitTime.Elapsed()
                                              , reason);
            }
            catch (Exception e)
            { 
                Log.Error($"Exception in {e.TargetSite.Name}", e); 
            }
        }

        public void LogExpertDecline(IExpert expert, DataLayer.DTOs.ExpertResponse declineReason)
        {
            if (expert == null) throw new ArgumentNullException(nameof(expert));
            // Accept is recorded through LogExpertJoin; only the other responses count as
            // declines.
            if (declineReason == DataLayer.DTOs.ExpertResponse.Accept) throw new ArgumentOutOfRangeException(nameof(declineReason), $"{nameof(DataLayer.DTOs.ExpertResponse)}.{nameof(DataLayer.DTOs.ExpertResponse.Accept)} is not valid");
            try
            {
                SessionLoggingData.Instance.LogExpertDecline(_session.SessionID, expert.Uri, declineReason);
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
            }
        }

        public void LogAppendSeekerQuestion(string seekerMsg)
        {
            if (string.IsNullOrEmpty(seekerMsg)) throw new ArgumentNullException(nameof(seekerMsg));
            try
            {
                SessionLoggingData.Instance.LogTryAppendSeekerQuestion(_session.SessionID, seekerMsg);
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
            }
        }

        public void LogSessionState(SessionState seekerState)
        {
            try
            {
                int dbSessionID = _session.SessionID;
                // Stored as the enum's integer value, so renumbering SessionState changes what
                // gets written.
                SessionLoggingData.Instance.LogSessionState(dbSessionID, (int)seekerState);
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
            }
        }
    }
}
