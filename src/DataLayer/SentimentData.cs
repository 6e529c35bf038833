using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DataLayer.Data;
using DataLayer.DTOs.Report;
using log4net;

namespace DataLayer
{
    public abstract class SentimentData
    {
        // Singleton object implementation
        private static readonly Lazy<ISentimentData> Lazy = new Lazy<ISentimentData>(() =>
        {
            switch (_dataSourceType)
            {
                case DataSourceType.SQL:
                    return new SqlSentimentData();

                case DataSourceType.SQLite:
                    throw new NotImplementedException();

                default:
                    throw new NotSupportedException($"{nameof(SentimentData)}.{nameof(_dataSourceType)} = {_dataSourceType.ToString()}");
            }
        });

        public static ISentimentData Instance
        {
            get
            {
                try
                {
                    return Lazy.Value;
                }
                catch (MemberAccessException ex)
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

        protected SentimentData()
        {
        }

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static DataSourceType _dataSourceType = DataSourceType.SQL;


        private class SqlSentimentData : ISentimentData
        {
            public List<TextAnalyticsSessionData> GetQueueSentimentDrilldownData(List<int> queueIds, DateTime startTime,
                DateTime endTime)
            {
                using (var context = DataExtensions.GetContext())
                {
                    try
                    {
                        var sessions = context.Sessions.InQueues(queueIds).Between(startTime, endTime).ToList();
                        var sessionData = new List<TextAnalyticsSessionData>();

                        foreach (var session in sessions)
                        {
                            var question = GetQuestion(session.QuestionID);
                            var d = new TextAnalyticsSessionData
                            {
                                SessionID = session.SessionID,
                                SessionStartTime = session.SessionStartTime,
                                Question = question,

                                GuestCommentSentimentScore = session.GuestCommentSentimentScore,
                                GuestAggregateSentimentScore = session.GuestAggregateSentimentScore,
                                AgentAggregateSentimentScore = session.AgentAggregateSentimentScore,
                                SeekerName = session.Seeker.GetSeekerName()
                            };
                            sessionData.Add(d);
                        }

                        return sessionData;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception in " + ex.TargetSite.Name, ex);
                        // Return an empty list
                        return new List<TextAnalyticsSessionData>();
                    }
                }
            }

            private string GetQuestion(int questionId)
            {
                using (var context = DataExtensions.GetContext())
                {
                    try
                    {
                        return context.Questions.Where(o => o.QuestionID.Equals(questionId)).Select(x => x.Questions)
                            .FirstOrDefault();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception in " + ex.TargetSite.Name, ex);
                        return "Empty Question";
                    }
                }
            }

            public Dictionary<int, double?> GetGuestAggregateSentimentBySession(List<int> queueIds, DateTime startTime,
                DateTime endTime)
            {
                using (var context = DataExtensions.GetContext())
                {
                    try
                    {
                        var sessions = context.Sessions.InQueues(queueIds).Between(startTime, endTime).ToList();
                        var sessionScoreMap = new Dictionary<int, double?>();

                        foreach (var session in sessions)
                        {
                            sessionScoreMap.Add(session.SessionID, session.GuestAggregateSentimentScore);
                        }

                        return sessionScoreMap;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception in " + ex.TargetSite.Name, ex);
                        // Return an empty dictionary
                        return new Dictionary<int, double?>();
                    }
                }
            }

            public Dictionary<int, double?> GetAgentAggregateSentimentBySession(List<int> queueIds, DateTime startTime,
                DateTime endTime)
            {
                using (var context = DataExtensions.GetContext())
                {
                    try
                    {
                        var sessions = context.Sessions.InQueues(queueIds).Between(startTime, endTime).ToList();
                        var sessionScoreMap = new Dictionary<int, double?>();

                        foreach (var session in sessions)
                        {
                            sessionScoreMap.Add(session.SessionID, session.AgentAggregateSentimentScore);
                        }

                        return sessionScoreMap;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception in " + ex.TargetSite.Name, ex);
                        // Return an empty dictionary
                        return new Dictionary<int, double?>();
                    }
                }
            }

            public Dictionary<int, double?> GetAverageSentimentScoreBySession(List<int> queueIds, DateTime startTime,
                DateTime endTime)
            {
                using (var context = DataExtensions.GetContext())
                {
                    try
                    {
                        var sessions = context.Sessions.InQueues(queueIds).Between(startTime, endTime).ToList();
                        var averageConversationScoreSessionMap = new Dictionary<int, double?>();
                        foreach (var session in sessions)
                        {
                            var messages = context.Messages.Where(m =>
                                m.SessionID == session.SessionID && m.SentimentScore != null);
                            var scores = messages.Select(x => x.SentimentScore).ToList();
                            averageConversationScoreSessionMap.Add(session.SessionID, scores.Average());
                        }

                        return averageConversationScoreSessionMap;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception in " + ex.TargetSite.Name, ex);
                        // Return an empty dictionary
                        return new Dictionary<int, double?>();
                    }
                }
            }

            public Dictionary<int, double?> GetSeekerOrAgentScoreBySession(List<int> queueIds, DateTime startTime,
                DateTime endTime, bool isSeeker)
            {
                using (var context = DataExtensions.GetContext())
                {
                    try
                    {
                        var sessions = context.Sessions.InQueues(queueIds).Between(startTime, endTime).ToList();
                        var seekerAverageScoreSessionMap = new Dictionary<int, double?>();
                        foreach (var session in sessions)
                        {
                            var messages = context.Messages.Where(m =>
                                m.SessionID == session.SessionID && m.SentimentScore != null &&
                                m.SentBySeeker == isSeeker);
                            var scores = messages.Select(x => x.SentimentScore).ToList();
                            seekerAverageScoreSessionMap.Add(session.SessionID, scores.Average());
                        }

                        return seekerAverageScoreSessionMap;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception in " + ex.TargetSite.Name, ex);
                        // Return an empty dictionary
                        return new Dictionary<int, double?>();
                    }
                }
            }

            public Dictionary<int, double?> GetMessageSentimentScores(int sessionId)
            {
                using (var context = DataExtensions.GetContext())
                {
                    try
                    {
                        var messages = context.Messages.Where(m => m.SessionID == sessionId);
                        var scoreMap = new Dictionary<int, double?>();
                        foreach (var message in messages)
                        {
                            scoreMap.Add(message.MessageID, message.SentimentScore);
                        }

                        return scoreMap;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception in " + ex.TargetSite.Name, ex);
                        // Return an empty dictionary
                        return new Dictionary<int, double?>();
                    }
                }
            }

            public List<TextAnalyticsMessageData> GetMessageSentimentsAndTimes(int sessionId, bool isSeeker)
            {
                using (var context = DataExtensions.GetContext())
                {
                    try
                    {
                        var resultMessages = context.Messages
                            .Where(m => m.SessionID == sessionId && m.SentimentScore != null &&
                                        m.SentBySeeker == isSeeker).OrderBy(m => m.MessageID);
                        var messageSentimentTimesData = new List<TextAnalyticsMessageData>();
                        foreach (var message in resultMessages)
                        {
                            var data = new TextAnalyticsMessageData(message.MessageID, message.SentimentScore,
                                message.SentTime, message.SentBySeeker);
                            messageSentimentTimesData.Add(data);
                        }

                        return messageSentimentTimesData;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception in " + ex.TargetSite.Name, ex);
                        // Return an empty list
                        return new List<TextAnalyticsMessageData>();
                    }
                }
            }

            public void AddGuestCommentSentimentScore(int sessionId, double sentimentScore)
            {
                using (var context = DataExtensions.GetContext())
                {
                    var session = context.GetSession(sessionId);
                    if (session == null)
                    {
                        throw new ArgumentException($"No session with id {sessionId} found");
                    }

                    session.GuestCommentSentimentScore = sentimentScore;
                    context.SubmitChanges();
                }
            }

            public void AddMessageSentimentScore(int messageId, double sentimentScore)
            {
                using (var context = DataExtensions.GetContext())
                {
                    var message = context.GetMessage(messageId);
                    if (message == null)
                    {
                        throw new ArgumentException($"No message with id {messageId} found");
                    }

                    message.SentimentScore = sentimentScore;
                    context.SubmitChanges();
                }
            }

            public void AddGuestAggregateSentimentScore(int sessionId, double sentimentScore)
            {
                using (var context = DataExtensions.GetContext())
                {
                    var session = context.GetSession(sessionId);
                    if (session == null)
                    {
                        throw new ArgumentException($"No message with id {sessionId} found");
                    }

                    session.GuestAggregateSentimentScore = sentimentScore;
                    context.SubmitChanges();
                }
            }

            public void AddAgentAggregateSentimentScore(int sessionId, double sentimentScore)
            {
                using (var context = DataExtensions.GetContext())
                {
                    var session = context.GetSession(sessionId);
                    if (session == null)
                    {
                        throw new ArgumentException($"No message with id {sessionId} found");
                    }

                    session.AgentAggregateSentimentScore = sentimentScore;
                    context.SubmitChanges();
                }
            }
        }
    }
}
