using System;
using System.Linq;
using DataLayer.DTOs;
using DataLayer.DTOs.Report;
using DataLayer.Eventing;
using Chime.Enums;
using Chime.Utils;
using DataLayer.Data;
using System.Reflection;
using log4net;
using SessionState = DataLayer.Data.SessionState;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace DataLayer
{
    /// <summary>
    /// Entry point for session logging. The concrete store is chosen once, on the first access to
    /// Instance.
    /// </summary>
    public abstract class SessionLoggingData
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected SessionLoggingData() { }

        /// <summary>
        /// Read only when the Lazy factory runs, so changing it after the first Instance access has
        /// no effect.
        /// </summary>
        private static DataSourceType _dataSourceType = DataSourceType.SQL;

        private static readonly Lazy<ISessionLoggingData> Lazy = new Lazy<ISessionLoggingData>(() =>
        {
            switch (_dataSourceType)
            {
                case DataSourceType.SQL:
                    return new SqlSessionLoggingData();
                case DataSourceType.SQLite:
                    throw new NotImplementedException();
                default:
                    throw new NotSupportedException("EngineData._dataSourceType = " + _dataSourceType);
            }
        });

        public static ISessionLoggingData Instance
        {
            get
            {
                // Only these two exception types become a null result. The NotImplementedException
                // and NotSupportedException from the factory propagate. Lazy caches a factory
                // exception, so every later access rethrows it.
                try
                {
                    return Lazy.Value;
                }
                catch (System.MemberAccessException ex)
                {
                    Log.Error("Exception in " + ex.TargetSite.Name, ex);
                }
                catch (InvalidOperationException ex)
                {
                    Log.Error("Exception in " + ex.TargetSite.Name, ex);
                }
                return null;
            }
        }


        /// <summary>
        /// Each method opens its own data context, so one call's changes are never saved or lost
        /// with another's. Most methods catch only ChangeConflictException, so the
        /// ArgumentException for a missing row reaches the caller.
        /// </summary>
        private class SqlSessionLoggingData : ISessionLoggingData
        {
            public void LogSessionWaitConnectedTimes(int sessionId, Chime.Enums.SessionState sessionState, TimeSpan waitTime, TimeSpan connectedTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var session = db.GetSession(sessionId);
                        if (session == null)
                        {
                            // this is a programming error, nothing to do here but re-throw
                            throw new ArgumentException("No session found with id " + sessionId, "sessionId");
                        }

                        // Wait time is always stored. Connected time and the Completed state are
                        // stored only when the session did not end as Failed or NoExperts.
                        session.WaitTime = waitTime;

                        if (sessionState != Chime.Enums.SessionState.Failed && sessionState != Chime.Enums.SessionState.NoExperts)
                        {
                            session.ConnectedTime = connectedTime;

                            // This int comes from DataLayer.Data.SessionState, but SetState
                            // compares against Chime.Enums.SessionState, so the two enums must
                            // keep the same numbering.
                            session.SetState((int)SessionState.Completed);
                        }

                        db.SubmitChanges();
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        // It *shouldn't* happen that a conflict is encountered when messing with
                        // EngineData tables, but it's never impossible
                        db.TryResolveConflicts();
                    }
                }
            }
            public void LogWaitTime(int sessionId, TimeSpan waitTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var session = db.GetSession(sessionId);
                        if (session == null)
                        {
                            // this is a programming error, nothing to do here but re-throw
                            throw new ArgumentException("No session found with id " + sessionId, "sessionId");
                        }

                        session.WaitTime = waitTime;

                        db.SubmitChanges();
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        // It *shouldn't* happen that a conflict is encountered when messing with
                        // EngineData tables, but it's never impossible
                        db.TryResolveConflicts();
                    }
                }
            }

            public void LogConnectedTime(int sessionId, TimeSpan connectedTime)
            {
                using (var db = DataExtensions.GetContext())
                {
                    // The three attempts count only SqlException. A change conflict does not
                    // advance the counter, and the loop runs again after TryResolveConflicts.
                    // After the third SqlException the method returns without saving and without
                    // throwing.
                    int retry = 0;
                    while (retry < 3)
                        try
                        {
                            // The ArgumentException for a missing session is not caught here, so
                            // it ends the loop and reaches the caller.
                            var session = db.GetSession(sessionId);
                            if (session == null)
                            {
                                // programming error, not going to bother catching
                                throw new ArgumentException("No session found with id " + sessionId, "sessionId");
                            }

                            session.ConnectedTime = connectedTime;

                            db.SubmitChanges();
                            break;
                        }
                        catch (System.Data.Linq.ChangeConflictException ex)
                        {
                            // It *shouldn't* happen that a conflict is encountered when messing with
                            // EngineData tables, but it's never impossible
                            db.TryResolveConflicts();
                        }
                        catch ( SqlException e)
                        {
                            Log.Error("Exception in " + e.TargetSite.Name, e);
                            //This might be a deadlock, make this function resilient to that
                            retry++;
                        }
                }
            }
            public int LogMessage(int sessionId, string senderUri, string message, bool sentBySeeker)
            {
                int id = 0;

                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        // One query returns the session together with the id of the SessionExpert
                        // whose expert URI equals senderUri. The nested FirstOrDefault yields null
                        // when the sender is not an expert on the session, for example the seeker.
                        var sessionExpertAndSeeker = from s in db.Sessions
                                                     where s.SessionID == sessionId
                                                     select new
                                                     {
                                                         s.SessionID,
                                                         s.SeekerID,
                                                         sessionExpert = (from se in s.SessionExperts
                                                                          where se.Expert.URI == senderUri
                                                                          select (int?)se.SessionExpertID).FirstOrDefault()
                                                     };

                        var result = sessionExpertAndSeeker.FirstOrDefault();

                        if (result == null)
                        {
                            throw new ArgumentException("No database session found for engine session "
                                + sessionId, "sessionId");
                        }

                        var msg =
                            new Message
                            {
                                Message1 = message,
                                SeekerID = result.SeekerID,
                                SentBySeeker = sentBySeeker,
                                SessionID = result.SessionID,
                                SentTime = DateTime.UtcNow,
                                SessionExpertID = result.sessionExpert,
                                SenderURI = senderUri,

                            };


                        db.Messages.InsertOnSubmit(msg);
                        db.SubmitChanges();

                        // SubmitChanges fills in MessageID. If the save raised a conflict, id
                        // stays 0 and 0 is returned.
                        id = msg.MessageID;
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        db.TryResolveConflicts();
                    }

                    return id;
                }
            }
            public int LogCreateOrUpdateSeeker(ISeeker seeker)
            {
                if (seeker == null) throw new ArgumentNullException("seeker");
                var id = -1;
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        Seeker dbSeeker;
                        // A nonzero SeekerId is looked up by key only. Otherwise the first row
                        // matching a non-empty ADName, SIP or Email is reused, and blank values on
                        // a stored row never count as a match. If neither lookup finds a row, a
                        // new one is inserted.
                        if (seeker.SeekerId != 0)
                        {
                            dbSeeker = db.GetSeeker(seeker.SeekerId);
                        }
                        else
                        {
                            dbSeeker = db.Seekers.FirstOrDefault(s => (s.ADName != null && s.ADName != string.Empty
                                                    && s.ADName == seeker.SamAccountName)
                                                    || (s.SIP != null && s.SIP != string.Empty
                                                    && s.SIP == seeker.SipUri)
                                                    || (s.Email != null && s.Email != string.Empty
                                                    && s.Email == seeker.Email));
                        }
                        
                        if (dbSeeker == null)
                        {
                            dbSeeker = new Seeker()
                            {
                                SeekerGUID = seeker.SeekerGUID,
                                FirstName = seeker.SeekerFirstName,
                                LastName = seeker.SeekerLastName,
                                Email = seeker.Email,
                                SIP = seeker.SipUri,
                                ADName = seeker.SamAccountName
                            };

                            db.Seekers.InsertOnSubmit(dbSeeker);
                        }
                        else
                        {
                            // Stored values are kept and only blanks are filled. "Web" and
                            // "Visitor" count as placeholder names and are replaced by the
                            // incoming ones.
                            if (string.IsNullOrEmpty(dbSeeker.FirstName) || dbSeeker.FirstName == "Web")
                                dbSeeker.FirstName = seeker.SeekerFirstName;

                            if (string.IsNullOrEmpty(dbSeeker.LastName) || dbSeeker.LastName == "Visitor")
                                dbSeeker.LastName = seeker.SeekerLastName;

                            if (string.IsNullOrEmpty(dbSeeker.Email))
                                dbSeeker.Email = seeker.Email;

                            if (string.IsNullOrEmpty(dbSeeker.SIP))
                                dbSeeker.SIP = seeker.SipUri;

                            if (string.IsNullOrEmpty(dbSeeker.ADName))
                                dbSeeker.ADName = seeker.SamAccountName;

                            // The in-memory seeker takes the stored GUID so that later calls refer
                            // to the existing row. A newly inserted seeker keeps its own GUID.
                            seeker.SetSeekerGUID(dbSeeker.SeekerGUID);
                        }

                        // This save assigns SeekerID. If a conflict interrupts it, -1 is returned.
                        db.SubmitChanges();

                        // I need the ID for the session logs
                        id = dbSeeker.SeekerID;
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        db.TryResolveConflicts();
                    }

                    return id;
                }
            }

            /// <summary>
            /// Returns the new session id, or the id of an existing session with the same GUID, or
            /// -1. Every exception inside the try is logged and swallowed, including the lookup
            /// failures and SessionAlreadyHandledException, so none reach the caller.
            /// </summary>
            public int LogCreateSession(int queueId, string sessionGUID, ISeeker seeker)
            {
                if (seeker == null) throw new ArgumentNullException("seeker");
                var id = -1;
                using (var db = DataExtensions.GetContext())
                {
                    // Negative states mean the session is still waiting (see IsSessionOpen). Every
                    // new row starts at -2.
                    const int INITIAL_STATUS = -2;
                    try
                    {
                        // Has to exist, defensive programming??
                        var queue = db.Queues.FirstOrDefault(q => q.QueueID == queueId);

                        if (queue == null)
                            throw new ArgumentException(
                                "Cannot log session: Unable to find a queue matching " + queueId, "queueId");

                        int? transQueueId = null;

                        if (!string.IsNullOrEmpty(seeker.RolledOverFromQueue))
                        {
                            int transQId =
                                (from q in db.Queues
                                 where q.Channel.URI == seeker.RolledOverFromQueue
                                 select q.QueueID).FirstOrDefault();
                            // A missing rollover queue comes back as 0 from FirstOrDefault, so a
                            // queue whose ID is 0 would be reported as missing.
                            if (transQId != default(int))
                                transQueueId = transQId;
                            else
                                throw new InvalidOperationException("No queue with dispatcher URI matching rollover queue " + seeker.RolledOverFromQueue);
                        }

                        // find the transferring session iff were rolled
                        int? transferedFromSessionId = null;
                        if (!string.IsNullOrEmpty(seeker.RolledOverFromSession))
                        {
                            var transferredFromSession =
                                 (from s in db.Sessions
                                  where s.SessionsGUID == seeker.RolledOverFromSession
                                  select s).FirstOrDefault();

                            if (transferredFromSession == null)
                                throw new InvalidOperationException("No session exists matching rolled-over session ID " + seeker.RolledOverFromSession);

                            // The link and the IP address are both taken from the earlier session.
                            // The seeker object keeps the copied address even if the insert below
                            // fails.
                            transferedFromSessionId = transferredFromSession.SessionID;

                            // preserve the external ip address between rolled over chats
                            seeker.IPAddress = transferredFromSession.IPAddress;
                        }

                        // Insert the session into the database
                        var session = new Session
                        {
                            QueueID = queue.QueueID,
                            Resolved = false,
                            SeekerID = seeker.SeekerId,
                            SessionStartTime = DateTime.UtcNow,
                            Question = new Question { Questions = seeker.Question },
                            SessionsGUID = sessionGUID,
                            MetaData = seeker.SeekerDataJson,
                            IPAddress = seeker.IPAddress,
                            IsWebSeeker = seeker.IsWebSeeker,
                            TransferedFromQueueID = transQueueId,
                            TransferredFromSessionID = transferedFromSessionId,
                            SeekerStatus = INITIAL_STATUS,

                        };

                        // not a great solution but fixing the transfer back to a previous
                        // session in another queue is going to mean a client side fix and
                        // requires a new build, so do this for now to ensure we don't
                        // overflow the session (uniqueidentifier) table in mssql
                        if (db.Sessions.Any(s => s.SessionsGUID == sessionGUID))
                        {
                            // This check runs before the insert so that a second engine instance
                            // handling the same GUID does not add another row. The exception is
                            // caught below, and the existing id is then looked up by GUID.
                            throw new SessionAlreadyHandledException("Call already handled by another engine instance - " + sessionGUID);
                        }

                        db.Sessions.InsertOnSubmit(session);
                        // The first save assigns SessionID. The question row needs that id, so a
                        // second save follows.
                        db.SubmitChanges();
                        id = session.SessionID;

                        // Add the question to the database linked to the sessionId
                        session.Question.SessionID = session.SessionID;
                        db.SubmitChanges();

                        if (transferedFromSessionId.HasValue)
                        {
                            // This runs in its own context after the new session is saved. If it
                            // fails, the new session stays in place and the failure is only
                            // logged.
                            FixUpRolledOverSession(transferedFromSessionId.Value, queueId, id);
                        }
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        db.TryResolveConflicts();
                    }
                    catch (Exception e)
                    {
                        Log.Error("Exception in " + e.TargetSite.Name, e);
                    }

                    // Reached after a duplicate GUID or any swallowed failure. A conflict on the
                    // second save leaves id already set and skips this lookup. The question event
                    // below is posted whatever id ends up as, including -1.
                    if (id == -1)
                    {
                        //we didn't log a session beause it already existed, find the ID
                        var sesEntity = db.Sessions.FirstOrDefault(s => s.SessionsGUID == sessionGUID);
                        if (sesEntity != null)
                        {
                            id = sesEntity.SessionID;
                        }
                    }

                    // Let the listeners know we have a new question
                    EventQueue.Instance.PostEvent(new QuestionUpdatedEvent(queueId, id, seeker.Question));

                    return id;
                }
            }

            /// <summary>
            /// Perform the database updates required when a session is rolled over.
            /// </summary>
            /// <param name="transferredFromSession">The session transferred from.</param>
            /// <param name="queueID">The queue ID.</param>
            /// <param name="sessionID">The session ID.</param>
            private static void FixUpRolledOverSession(int transferredFromSession, int queueID, int sessionID)
            {
              // The state is written directly rather than through SetState, so the Connected guard
              // does not apply. FixTransferredTo searches for the same literal 3, so the two
              // values must stay equal.
              const int TRANSFERRED_STATE = 3;
                try
                {
                    using (var db = DataExtensions.GetContext())
                    {
                        var transferred = db.GetSession(transferredFromSession);
                        // A missing earlier session is skipped without error, and the save then
                        // has nothing to write.
                        if (transferred != null)
                        {
                            transferred.TransferedToQueueID = queueID;
                            transferred.TransferredToSessionID = sessionID;
                            transferred.SeekerStatus = TRANSFERRED_STATE;
                        }

                        db.SubmitChanges();
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Exception in " + e.TargetSite.Name, e);
                }
            }

            /// <summary>
            /// Back-fills the forward link on sessions left in the transferred state without a
            /// target. The link comes from the session whose TransferredFromSessionID points back
            /// to them. Each row is saved on its own, so one failure does not stop the rest. Rows
            /// with no successor stay as they are and are found again on the next run.
            /// </summary>
            public void FixTransferredTo()
            {
                const int TRANSFERRED_STATE = 3;
                using (var db = DataExtensions.GetContext())
                {

                    var orphanedSessions = (from s in db.Sessions
                        where s.SeekerStatus == TRANSFERRED_STATE && s.TransferredToSessionID == null
                        select s).ToList();

                    Log.Debug(String.Format("Patching {0} transferred sessions", orphanedSessions.Count));

                    foreach (var rolledSession in orphanedSessions)
                        try
                        {

                            // When several sessions point back, whichever one FirstOrDefault
                            // returns is used.
                            var sessionRolledInto = (from s in db.Sessions
                                where s.TransferredFromSessionID == rolledSession.SessionID
                                select s).FirstOrDefault();

                            if (sessionRolledInto != null)
                            {
                                rolledSession.TransferredToSessionID = sessionRolledInto.SessionID;
                                rolledSession.TransferedToQueueID = sessionRolledInto.QueueID;
                                db.SubmitChanges();
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error("Exception in " + e.TargetSite.Name + ": " + e.Message, e);
                        }
                }
            }

            public void LogSessionEnd(int sessionId)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var session = db.GetSession(sessionId);
                        if (session == null)
                        {
                            throw new ArgumentException("No session found for id " + sessionId, "sessionId");
                        }

                        // The end time is stored in UTC. A missing session throws
                        // ArgumentException to the caller.
                        session.SessionEndTime = DateTime.UtcNow;

                        db.SubmitChanges();
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        // It *shouldn't* happen that a conflict is encountered when messing with
                        // EngineData tables, but it's never impossible
                        db.TryResolveConflicts();
                    }
                }
            }

            /// <summary>
            /// Does nothing unless clearQuestion is true. No exception leaves this method. If the
            /// database step fails, the failure is logged and the seeker data and dashboard are
            /// still updated.
            /// </summary>
            public void ClearQuestion(bool clearQuestion, int sessionId, ISeeker seeker)
            {
                if (!clearQuestion)
                {
                    return;
                }

                try
                {
                    using (var dbContext = DataExtensions.GetContext())
                    {
                        try
                        {
                            var session = dbContext.GetSession(sessionId);
                            if (session != null)
                            {
                                // Erase the question
                                session.Question.Questions = string.Empty;

                                dbContext.SubmitChanges();
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error("Exception in " + e.TargetSite.Name, e);
                        }
                    }

                    // The seeker data gets a single space, while the stored question is set to
                    // empty.
                    var d = new Dictionary<string, string> { { "question", " " } };
                    seeker.UpdateSeekerData(d);
                    DashboardData.Instance.SetSessionSeekerDataJson(sessionId, seeker.SeekerDataJson);
                }
                catch (Exception e)
                {
                    Log.Error("Exception in " + e.TargetSite.Name, e);
                }
            }

            /// <summary>
            /// Records the accepting expert as a participant. The reason defaults to Accept.
            /// </summary>
            public void LogExpertAccept(int sessionId, string expertUri, TimeSpan? waitTime, ExpertResponse reason = ExpertResponse.Accept)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var session = db.GetSession(sessionId);
                        if (session == null)
                        {
                            // this is a programming error, nothing to do here but re-throw
                            throw new ArgumentException("No session found for id " + sessionId, "sessionId");
                        }

                        var expert = db.Experts.FirstOrDefault(e => e.URI == expertUri);
                        if (expert == null)
                        {
                            // another programming error, but going to leave this to the top to catch
                            throw new ArgumentException("No expert found with URI " + expertUri,
                                "expertUri");
                        }

                        var se = new SessionExpert
                        {
                            Expert = expert,
                            Session = session,
                            Participated = true,
                            Timestamp = DateTime.UtcNow,
                            DeclineReason = (int)reason
                        };

                        db.SessionExperts.InsertOnSubmit(se);

                        // If the wait time was provided and hasn't been logged yet, then log it
                        // (because the seeker has "waited" that length of time for the expert)
                        if (waitTime.HasValue)
                        {
                            // Only the first accept that carries a wait time sets it, so a later
                            // accept never overwrites a logged value.
                            if (!session.WaitTime.HasValue)
                            {
                                session.WaitTime = waitTime;
                            }
                        }

                        // This call is just being made so that the session ConnectedTime is logged
                        // if we resolve for other reasons (e.g., transfer) before getting
                        // a chance to log it
                        session.SetState((int)SessionState.Initialized);

                        // The expert row, the wait time and the Initialized state are saved
                        // together. Initialized is not Connected, so SetState's terminal-state
                        // guard never blocks it.
                        db.SubmitChanges();
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        // It *shouldn't* happen that a conflict is encountered when messing with
                        // EngineData tables, but it's never impossible
                        db.TryResolveConflicts();
                    }
                }
            }

            public void LogExpertDecline(int sessionId, string expertUri, ExpertResponse declineReason)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var session = db.GetSession(sessionId);
                        if (session == null)
                        {
                            // programming error, not going to bother catching
                            throw new ArgumentException("No session found for id " + sessionId, "sessionId");
                        }

                        var expert = db.Experts.FirstOrDefault(e => e.URI == expertUri);
                        if (expert == null)
                        {
                            // another programming error, but going to leave this to the top to catch
                            throw new ArgumentException("No expert found with URI " + expertUri,
                                "expertUri");
                        }

                        // A decline is stored with Participated false and the reason in
                        // DeclineReason.
                        var se = new SessionExpert
                        {
                            Expert = expert,
                            Session = session,
                            Participated = false,
                            Timestamp = DateTime.UtcNow,
                            DeclineReason = (int) declineReason
                        };

                        db.SessionExperts.InsertOnSubmit(se);

                        db.SubmitChanges();
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        // It *shouldn't* happen that a conflict is encountered when messing with
                        // EngineData tables, but it's never impossible
                        db.TryResolveConflicts();
                    }
                }
            }

            /// <summary>
            /// Looks up by session GUID and expert id, rather than by session id and URI. The row
            /// is stored as non-participating with reason Killed.
            /// </summary>
            public void LogSessionKilledBy(string sessionGuid, int expertId)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var session = db.GetSession(sessionGuid);
                        if (session == null)
                        {
                            // programming error, not going to bother catching
                            throw new ArgumentException("No session found for session GUID " + sessionGuid, "sessionGuid");
                        }

                        var expert = db.Experts.FirstOrDefault(e => e.ExpertID == expertId);
                        if (expert == null)
                        {
                            // another programming error, but going to leave this to the top to catch
                            throw new ArgumentException("No expert found with ID " + expertId, "expertId");
                        }

                        var se = new SessionExpert
                        {
                            Expert = expert,
                            Session = session,
                            Participated = false,
                            Timestamp = DateTime.UtcNow,
                            DeclineReason = (int)ExpertResponse.Killed
                        };

                        db.SessionExperts.InsertOnSubmit(se);

                        db.SubmitChanges();
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        // It *shouldn't* happen that a conflict is encountered when messing with
                        // EngineData tables, but it's never impossible
                        db.TryResolveConflicts();
                    }
                }
            }

            /// <summary>
            /// Same as LogSessionKilledBy except the reason is Completed. Participated is still
            /// false.
            /// </summary>
            public void LogSessionCompletedBy(string sessionGuid, int expertId)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var session = db.GetSession(sessionGuid);
                        if (session == null)
                        {
                            // programming error, not going to bother catching
                            throw new ArgumentException("No session found for session GUID " + sessionGuid, "sessionGuid");
                        }

                        var expert = db.Experts.FirstOrDefault(e => e.ExpertID == expertId);
                        if (expert == null)
                        {
                            // another programming error, but going to leave this to the top to catch
                            throw new ArgumentException("No expert found with ID " + expertId, "expertId");
                        }

                        var se = new SessionExpert
                        {
                            Expert = expert,
                            Session = session,
                            Participated = false,
                            Timestamp = DateTime.UtcNow,
                            DeclineReason = (int)ExpertResponse.Completed
                        };

                        db.SessionExperts.InsertOnSubmit(se);

                        db.SubmitChanges();
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        // It *shouldn't* happen that a conflict is encountered when messing with
                        // EngineData tables, but it's never impossible
                        db.TryResolveConflicts();
                    }
                }
            }


            public void LogTryAppendSeekerQuestion(int sessionId, string q)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var session = db.GetSession(sessionId);
                        if (session == null)
                        {
                            // this is a programming error, nothing to do here but re-throw
                            throw new ArgumentException(String.Format("No session found for id {0}", sessionId), "sessionId");
                        }

                        // Text is appended with no separator. A null question gives just q, e.g.
                        // null + "abc" is "abc".
                        session.Question.Questions += q;

                        db.SubmitChanges();

                        // Posted only after a successful save, and it carries the whole
                        // accumulated text. A conflict posts nothing.
                        EventQueue.Instance.PostEvent(new QuestionUpdatedEvent(session.QueueID, sessionId, session.Question.Questions));
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        // It *shouldn't* happen that a conflict is encountered when messing with
                        // EngineData tables, but it's never impossible
                        db.TryResolveConflicts();
                    }
                }
            }

            public void LogSessionState(int sessionId, int seekerState)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var session = db.GetSession(sessionId);
                        if (session == null)
                        {
                            // this is a programming error, nothing to do here but re-throw
                            throw new ArgumentException(String.Format("No session found for id {0}", sessionId), "sessionId");
                        }

                        // SeekerStatus must be read before SetState overwrites it. Entering
                        // Routing stamps the time unless the session is in Initialized. For
                        // example, a session at -2 is stamped, and each later return to Routing
                        // from a non-Initialized state stamps it again.
                        if (seekerState == (int) SessionState.Routing && 
                            (SessionState) session.SeekerStatus != SessionState.Initialized)
                        {
                            session.StartedRoutingUTC = DateTime.UtcNow;
                        }

                        // SetState may refuse Connected for a session in a terminal state. The
                        // routing timestamp set above is still saved.
                        session.SetState(seekerState);

                        db.SubmitChanges();
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        // It *shouldn't* happen that a conflict is encountered when messing with
                        // EngineData tables, but it's never impossible
                        db.TryResolveConflicts();
                    }
                }
            }

            /// <summary>
            /// For a missing session the lifted comparison is null &lt;= n, which is false, so the
            /// session is reported as closed.
            /// </summary>
            public bool IsSessionOpen(string sessionGuid)
            {
                using (var db = DataExtensions.GetContext())
                {
                    // still waiting (negative states) or connected with an agent
                    return db.GetSession(sessionGuid)?.SeekerStatus <= (int)SessionState.Initialized;
                }
            }

            /// <summary>
            /// Unlike the id overload, this one never sets StartedRoutingUTC.
            /// </summary>
            public void LogSessionState(string sessionGuid, int seekerState)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var session = db.GetSession(sessionGuid);
                        if (session == null)
                        {
                            // this is a programming error, nothing to do here but re-throw
                            throw new ArgumentException("No session found for id " + sessionGuid, "sessionGuid");
                        }

                        session.SetState(seekerState);

                        db.SubmitChanges();
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        // It *shouldn't* happen that a conflict is encountered when messing with
                        // EngineData tables, but it's never impossible
                        db.TryResolveConflicts();
                    }
                }
            }

            // By logging every single change in availability of every expert in every queue, this allows us to generate the current availability as of
            // any point in time, including when the queue was empty or not monitored.

            public void LogAvailabilityEventForAgentInQueue(int agentId, int queueId, bool becameAvailable)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        // The checks run in this order so the exception names the first missing
                        // piece: queue, then expert, then the queue-expert link. These exceptions
                        // reach the caller.
                        if (!db.Queues.Any(q => q.QueueID == queueId))
                        {
                            // this is a programming error, nothing to do here but re-throw
                            throw new ArgumentException("No queue with id " + queueId, "queueId");
                        }

                        if (!db.Experts.Any(e => e.ExpertID == agentId))
                        {
                            // another programming error, going to let it bubble out
                            throw new ArgumentException("No expert with id " + agentId, "agentId");
                        }

                        if (!db.QueueExperts.Any(qe => qe.QueueID == queueId && qe.ExpertID == agentId))
                        {
                            throw new InvalidOperationException(string.Format("Expert {0} is not provisioned in queue {1}", agentId, queueId));
                        }

                        var record =
                            new QueueAgentAvailability
                                {
                                    BecameAvailable = becameAvailable,
                                    QueueID = queueId,
                                    ExpertID = agentId,
                                    Timestamp = DateTime.UtcNow
                                };

                        // Rows are only ever appended, never updated, so the full availability
                        // history is kept.
                        db.QueueAgentAvailabilities.InsertOnSubmit(record);

                        db.SubmitChanges();
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        // It *shouldn't* happen that a conflict is encountered when just appending new rows, but adding
                        // this exception handler just for safety
                        db.TryResolveConflicts();
                    }
                }
            }

            /// <summary>
            /// Unlike the single-event overload, queue and expert ids are not checked. A null
            /// presenceChanges throws from Select before any save.
            /// </summary>
            public void LogAvailabilityEventsInQueue(IEnumerable<ExpertStatusChangedEventArgs> presenceChanges)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        // ToList runs the lambda once per item, so each row takes its own UtcNow
                        // reading and the timestamps may differ slightly. An empty sequence saves
                        // nothing.
                        var logs =
                            presenceChanges.Select(p =>
                                                   new QueueAgentAvailability
                                                       {
                                                           BecameAvailable = p.BecameAvailable,
                                                           QueueID = p.QueueID,
                                                           ExpertID = p.ExpertID,
                                                           Timestamp = DateTime.UtcNow,
                                                           IMPresence = p.PresenceState
                                                       }
                                                   ).ToList();

                        db.QueueAgentAvailabilities.InsertAllOnSubmit(logs);

                        // ContinueOnConflict attempts every change and reports all conflicts
                        // together in one exception.
                        db.SubmitChanges(System.Data.Linq.ConflictMode.ContinueOnConflict);
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        // It *shouldn't* happen that a conflict is encountered when just appending new rows, but adding
                        // this exception handler just for safety
                        db.TryResolveConflicts();
                    }
                }
            }

            /// <summary>
            /// queueId is not checked against the Queues table here. Reason is stored as the enum's
            /// int value.
            /// </summary>
            public void LogQueueAvailability(int queueId, bool isAvailable, QueueAvailabilityChangeReason reason)
            {
                using (var db = DataExtensions.GetContext())
                {
                    try
                    {
                        var record = new QueueAvailability
                                         {
                                             QueueID = queueId,
                                             Timestamp = DateTime.UtcNow,
                                             Available = isAvailable,
                                             Reason = (int)reason
                                         };

                        db.QueueAvailabilities.InsertOnSubmit(record);

                        db.SubmitChanges();
                    }
                    catch (System.Data.Linq.ChangeConflictException ex)
                    {
                        // It *shouldn't* happen that a conflict is encountered when messing with
                        // EngineData tables, but it's never impossible
                        db.TryResolveConflicts();
                    }

                }
            }
        }
    }
}
