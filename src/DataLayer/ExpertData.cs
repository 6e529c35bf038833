using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Principal;
using DataLayer.Data;
using Chime.Utils;
using DataLayer.DTOs.Expert;
using Chime.Enums;
using DataLayer.DTOs;
using DataLayer.DTOs.Admin;
using log4net;
using static DataLayer.Data.SessionFilters;
using static DataLayer.Data.QueueExpertFilters;
using static DataLayer.Data.FilterExtensions;
using static DataLayer.Data.DataExtensions;
using SessionComment = DataLayer.DTOs.Expert.SessionComment;
using SessionTag = DataLayer.DTOs.Admin.SessionTag;


namespace DataLayer
{
    public abstract class ExpertData
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static DataSourceType _dataSourceType = DataSourceType.SQL;

        private static readonly Lazy<IExpertData> Lazy = new Lazy<IExpertData>(() =>
        {
            switch (_dataSourceType)
            {
                case DataSourceType.SQL: return new SqlExpertData();
                case DataSourceType.SQLite: throw new NotImplementedException();
                default: throw new NotSupportedException($"ExpertData._dataSourceType = {_dataSourceType}");
            }
        });

        public static IExpertData Instance => Lazy.Value;


        private class SqlExpertData : IExpertData
        {
            public string GetExpertUri(string loginName)
            {
                using (var db = GetContext())
                {
                    return db.Experts.WithLogin(loginName).Select(e => e.URI).FirstOrDefault();
                }
            }

            public string GetExpertUri(int expertID)
            {
                
                using (var db = GetContext())
                {
                    return db.Experts.Where(e => e.ExpertID == expertID).Select(e => e.URI).FirstOrDefault();
                }
            }

            public int GetExpertIdLoginName(string loginName)
            {
                if (string.IsNullOrEmpty(loginName))
                {
                    return -1;
                }

                using (var db = GetContext())
                {
                    var ids = db.Experts.WithLogin(loginName).Select(e => e.ExpertID).ToList();

                    return ids.Any() ? ids.First() : -1;
                }
            }
            
            public ExpertMembershipDetails GetExpertMembershipsLoginName(string loginName)
            {
                using (var db = GetContext())
                {
                    var details = new ExpertMembershipDetails();

                    var result = db.Experts
                        .WithLogin(loginName)
                        .Select(e => new { e.IsAdmin, e.IsArchived, e.ExpertID })
                        .FirstOrDefault();

                    if (result != null)
                    {
                        if (result.IsArchived)
                        {
                            return details;
                        }

                        var expertQData = db.QueueExperts
                            .Active()
                            .WithID(result.ExpertID)
                            .Select(qe => new {qe.QueueID, qe.IsManager, qe.ReadOnly})
                            .ToList();

                        var archivedQueues = db.Queues.Where(q => q.IsArchived).Select(q => q.QueueID).ToList();
                        expertQData = expertQData.Where(d => !archivedQueues.Contains(d.QueueID)).ToList();

                        details.IsAdmin = result.IsAdmin;
                        details.ManagerOfQueues = expertQData.Where(qe => qe.IsManager)
                            .Select(qe => qe.QueueID).ToList();
                        details.ExpertInQueues = expertQData.Select(qe => qe.QueueID).ToList();
                        details.ReadonlyManagerOfQueues = expertQData
                            .Where(qe => qe.ReadOnly.GetValueOrDefault())
                            .Select(qe => qe.QueueID).ToList();
                    }
                    else
                    {
                        Log.Warn($"No expert found with LoginName: {loginName}");
                    }
                    return details;
                }
            }

            public ExpertBasicData GetExpertBasicData(string uri)
            {
                using (var db = GetContext())
                {
                    var expert = db.GetExpert(uri);

                    if (expert == null)
                    {
                        throw new ArgumentException("User not found with uri: " + uri, nameof(uri));
                    }

                    return new ExpertBasicData(expert);
                }
            }

            public ExpertDetails GetExpertDetails(int expertId)
            {
                using (var db = GetContext())
                {
                    var expert = db.GetExpert(expertId);
                    if (expert == null)
                    {
                        throw new ArgumentException("Error: no expert with ID " + expertId, nameof(expertId));
                    }

                    return new ExpertDetails(expert);
                }
            }

            public List<ConversationMessage> GetSessionMessages(int sessionID)
            {
                using (var db = GetContext())
                {
                    var conv = db.Messages
                        .ForSession(sessionID)
                        .Select(m => new ConversationMessage(m))
                        .ToList()
                        .OrderBy(m => m.SentTime)
                        .ToList();

                    var s = db.GetSession(sessionID);
                    if (s != null)
                    {
                        var questionMessage = new ConversationMessage(s);

                        var firstMessage = conv.FirstOrDefault();

                        if (firstMessage != null && !firstMessage.Message.Contains(questionMessage.Message) &&
                            !questionMessage.Message.Contains(firstMessage.Message))
                        {
                            conv.Insert(0, questionMessage);
                        }

                        if (firstMessage != null && firstMessage.Message.StartsWith(firstMessage.metadata.Get("SeekerDN")) &&
                            firstMessage.SentBySeeker)
                        {
                            conv.RemoveAt(0);
                        }


                        List<DispatcherGridInfo> dispatchers = AdminData.Instance.GetDispatchers();
                        List<string> dispatcherSipsOrUsernames = dispatchers.Select(d => d.sip).ToList();

                        for (int i = 0; i < dispatcherSipsOrUsernames.Count; i++)
                        {
                            string sip = dispatcherSipsOrUsernames[i];

                            if (!sip.StartsWith("28:"))
                            {
                                dispatcherSipsOrUsernames[i] = "28:" + sip;
                            }
                        }

                        dispatcherSipsOrUsernames.AddRange(dispatchers.Select(a => a.username));

                        foreach (var message in conv)
                        {
                            message.SentByQueue = dispatcherSipsOrUsernames.Any(sip => string.Equals(sip, message.SenderURI) ||
                                                                                       (message.SenderURI?.StartsWith(sip) ?? false));
                        }
                    }

                    return conv;
                }
            }

            public List<UploadedFileId> GetUploadedFiles(int sessionID)
            {
                using (var db = GetContext())
                {
                    var files = db.UploadedFiles
                        .ForSession(sessionID)
                        .Select(f => new UploadedFileId(f))
                        .ToList();
                    return files;
                }
            }

            public int AgentConversationCount(int userID, int queueID, DateTime start, DateTime stop)
            {
                using (var db = GetContext())
                {
                    try
                    {
                        var numSessions = SessionsExpertParticipatedIn(db, userID, queueID, start, stop).Count();
                        return numSessions;
                    }
                    catch (OverflowException overrun)
                    {
                        Log.Error("Exception in " + overrun.TargetSite.Name, overrun);
                        return -1;
                    }
                }
            }

            public TimeSpan ASAForAgent(int userID, int queueID, DateTime start, DateTime stop)
            {
                using (var db = GetContext())
                {
                    var waitTimes = SessionsExpertParticipatedIn(db, userID, queueID, start, stop)
                        .Select(s => s.WaitTime)
                        .ToList()
                        .Select(s => s ?? new TimeSpan())
                        .ToList();

                    return ReportTimeUtilities.AverageTimeSpan(waitTimes);
                }
            }

            public TimeSpan AverageChatDurationForAgent(int userID, int queueID, DateTime start, DateTime stop)
            {
                var connectedTimes = SessionsDurationsForExpertInQueue(userID, queueID, start, stop)
                    .ToList()
                    .Select(s => s ?? new TimeSpan())
                    .ToList();

                return ReportTimeUtilities.AverageTimeSpan(connectedTimes);
            }

            private static IEnumerable<TimeSpan?> SessionsDurationsForExpertInQueue(int userID, int queueID, DateTime start, DateTime stop)
            {
                using (var db = GetContext())
                {
                    var connectedTimes = SessionsExpertParticipatedIn(db, userID, queueID, start, stop)
                        .Select(s => s.ConnectedTime)
                        .ToList();

                    return connectedTimes;
                }
            }

            private static IQueryable<Session> SessionsExpertParticipatedIn(QMLyncDataContext db, int userID,
                int queueID, DateTime start, DateTime stop)
            {
                var sessionsAgentParticipatedIn = db.Sessions
                    .Between(start, stop)
                    .WithExpert(userID);

                if (queueID != -1)
                {
                    sessionsAgentParticipatedIn = sessionsAgentParticipatedIn.InQueue(queueID);
                }

                return sessionsAgentParticipatedIn;
            }

            public TimeSpan TotalChatDurationForAgent(int userID, int queueID, DateTime start, DateTime stop)
            {
                var connectedTimes = SessionsDurationsForExpertInQueue(userID, queueID, start, stop)
                    .ToList()
                    .Select(s => s ?? new TimeSpan())
                    .ToList();

                return ReportTimeUtilities.SumTimeSpan(connectedTimes);
            }

            public List<DateTime> ChatsAnsweredByAgentOverTime(int userID, int queueID, DateTime start, DateTime stop)
            {
                using (var db = GetContext())
                {
                    var chatsAnswered = SessionsExpertParticipatedIn(db, userID, queueID, start, stop)
                        .Select(s => s.SessionStartTime)
                        .ToList();

                    return chatsAnswered;
                }
            }

            public List<SessionGridData> ConversationDataForAgent(int userID, int queueID, DateTime start, DateTime stop)
            {
                using (var db = GetContext())
                {
                    var sessionsAgentParticipatedIn = db.Sessions
                        .Between(start, stop)
                        .WithExpert(userID);

                    if (queueID != -1)
                    {
                        sessionsAgentParticipatedIn = sessionsAgentParticipatedIn.InQueue(queueID);
                    }

                    var conversationsList = sessionsAgentParticipatedIn
                        .Select(session => new SessionGridData(session))
                        .ToList()
                        .OrderByDescending(t => t.SessionStartTime)
                        .ToList();

                    return conversationsList;
                }
            }

            public List<SessionTag> GetSessionTags(int sessionID)
            {
                using (var db = GetContext())
                {
                    var tags = db.SessionTagJoins
                        .Where(stj => stj.SessionID == sessionID)
                        .Select(stj => new SessionTag(stj.SessionTag))
                        .Distinct()
                        .ToList();

                    return tags;
                }
            }

            public List<SessionComment> GetSessionComments(int sessionID)
            {
                using (var db = GetContext())
                {
                    var comments = db.SessionComments
                        .Where(sc => sc.SessionID == sessionID)
                        .Select(sc => new SessionComment(sc))
                        .ToList();

                    return comments;
                }
            }

            public string GetExpertDisplayName(int expertId)
            {
                using (var db = GetContext())
                {
                    var expert = db.GetExpert(expertId);
                    if (expert == null)
                    {
                        throw new ArgumentException("No expert with ExpertID " + expertId, nameof(expertId));
                    }

                    return expert.FirstName + " " + expert.LastName;
                }
            }
            
            public void DisableExpert(int expertId, int queueId, int? disabledByAgentId = null)
            {
                using (var db = GetContext())
                {
                    db.QueueAgentDisabilities.InsertOnSubmit(new QueueAgentDisability
                    {
                        BecameAvailable = false,
                        ExpertID = expertId,
                        QueueID = queueId,
                        Timestamp = DateTime.UtcNow,
                        ChangedByID = disabledByAgentId
                    });

                    db.SubmitChanges();
                }
            }

            public void EnableExpert(int expertId, int queueId, int? enabledByAgentId = null)
            {
                using (var db = GetContext())
                {
                    db.QueueAgentDisabilities.InsertOnSubmit(new QueueAgentDisability
                    {
                        BecameAvailable = true,
                        ExpertID = expertId,
                        QueueID = queueId,
                        Timestamp = DateTime.UtcNow,
                        ChangedByID = enabledByAgentId
                    });

                    db.SubmitChanges();
                }
            }
            
            public List<SessionDetailsTemp> ActiveSessionGuidsForExpertInQueue(int expertId, int queueId)
            {
                using (var db = GetContext())
                {
                    var sessionDetails = db.Sessions
                        .InQueue(queueId)
                        .WithStateConnected()
                        .WithExpert(expertId);

                    var oneDayAgo = DateTime.UtcNow.AddDays(-1);

                    return sessionDetails.After(oneDayAgo).GetTempDetails().ToList();
                }
            }

            public List<string> GetQueueURIsForExpert(string expertUri)
            {
                using (var db = GetContext())
                {
                    var expert = db.GetExpert(expertUri);
                    if (expert == null)
                    {
                        return new List<string>();
                    }

                    IQueryable<Queue> queues = db.QueueExperts
                        .Where(qe => qe.ExpertID == expert.ExpertID && !qe.IsArchived)
                        .Select(qe => qe.Queue);

                    IQueryable<string> queueURIs = queues.Select(q => q.Channel.URI);
                    var queueIds = queues.Select(q => q.QueueID).ToList();

                    IQueryable<string> dispatcherURIs = db.AliasDispatchers
                        .Where(ad => queueIds.Contains(ad.QueueID))
                        .Select(ad => ad.Channel.URI);

                    return queueURIs.Union(dispatcherURIs).ToList();
                }
            }

            public List<int> GetQueueIDsForExpert(string expertUri)
            {
                using (var db = GetContext())
                {
                    var expert = db.GetExpert(expertUri);
                    if (expert == null)
                    {
                        return new List<int>();
                    }

                    return db.QueueExperts
                        .Where(qe => qe.ExpertID == expert.ExpertID && !qe.IsArchived)
                        .Select(qe => qe.Queue.QueueID)
                        .Distinct()
                        .ToList();
                }
            }

            public int GetExpertIdFromGuid(Guid expertGuid)
            {
                using (var db = GetContext())
                {
                    var expert = db.GetExpert(expertGuid);
                    if (expert != null)
                    {
                        return expert.ExpertID;
                    }

                    return -1;
                }
            }
        }
    }
}
