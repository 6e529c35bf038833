/*
 * Contract for activity reports over a list of queue ids and a start/end range. It covers session
 * start-time lists by channel and outcome, chat durations, ASA, conversation counts by agent and
 * queue, ratings, tag counts, chat intervals and traffic statistics. The per-queue targets for
 * chat duration, ASA and concurrency come back as nullable ints. LogReportRequest takes a report
 * name string, and GetReportMetrics returns int counts keyed by string.
 */
using DataLayer.DTOs;
using DataLayer.DTOs.Admin;
using DataLayer.DTOs.Report;
using System;
using System.Collections.Generic;

namespace DataLayer
{
    public interface IReportData
    {
        /// <summary>
        /// The start-time queries share one signature and return raw DateTime lists instead of
        /// counts, so any grouping by hour or day is left to the caller.
        /// </summary>
        List<DateTime> GetInboundSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime);
        List<DateTime> GetImChatSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime);
        List<DateTime> GetWebchatSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime);
        List<DateTime> GetBotSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime);
        List<DateTime> GetConnectedSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime);
        List<DateTime> GetQueueUnavailableSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime);
        List<DateTime> GetDeflectedSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime);
        List<DateTime> GetAbandonedSessionStartTimes(List<int> queueIds, DateTime startTime, DateTime endTime);

        #region GenerateActivityReport

        // Chat duration
        List<ChatDurationData> GetChatDurationData(List<int> queueIds, DateTime startTime, DateTime endTime);
        /// <summary>
        /// Chat duration comes in three shapes (overall, by agent and by queue), each over the same
        /// queue list and range.
        /// </summary>
        List<AgentChatDurationData> GetByAgentChatDurationData(List<int> queueIds, DateTime startTime, DateTime endTime);
        List<QueueChatDurationData> GetByQueueChatDurationData(List<int> queueIds, DateTime startTime, DateTime endTime);

        // ASA
        List<QueueASA> GetByQueueASA(List<int> queueIds, DateTime startTime, DateTime endTime);
        /// <summary>
        /// ASA by agent complements the by-queue ASA above, with the same parameters.
        /// </summary>
        List<AgentASA> GetByAgentASA(List<int> queueIds, DateTime startTime, DateTime endTime);

        // Conversation counts
        List<AgentConversationCount> GetAgentConnectedCounts(List<int> queueIds, DateTime startTime, DateTime endTime);
        /// <summary>
        /// Agent counts and queue counts each have separate lists for connected and abandoned
        /// conversations; only queue counts also have an inbound total.
        /// </summary>
        List<AgentConversationCount> GetAgentAbandonedCounts(List<int> queueIds, DateTime startTime, DateTime endTime);
        List<QueueConversationCount> GetQueueConnectedCounts(List<int> queueIds, DateTime startTime, DateTime endTime);
        List<QueueConversationCount> GetQueueAbandonedCounts(List<int> queueIds, DateTime startTime, DateTime endTime);
        List<QueueConversationCount> GetQueueInboundCounts(List<int> queueIds, DateTime startTime, DateTime endTime);
        List<AbandonedOverTimeData> GetAbandonedOverTimeByQueue(List<int> queueIds, DateTime startTime,
            DateTime endTime);

        //Thresholds
        int? GetTargetChatDuration(int queueId);
        /// <summary>
        /// Each target takes a single queue id and returns int?, so callers must handle a null
        /// target.
        /// </summary>
        int? GetTargetASA(int queueId);
        int? GetTargetConcurrency(int queueId);

        //Miscellaneous report counts
        Dictionary<string,List<float>> GetAgentRatings(List<int> queueIds, DateTime startTime, DateTime endTime);
        /// <summary>
        /// Ratings come back either as float lists keyed by string in GetAgentRatings or as
        /// SessionRating rows here.
        /// </summary>
        List<SessionRating> GetSessionRatings(List<int> queueIds, DateTime startTime, DateTime endTime);
        /// <summary>
        /// Problem tag counts and session tag counts both map a string key to an int count.
        /// </summary>
        Dictionary<string, int> GetProblemTagCounts(List<int> queueIds, DateTime startTime, DateTime endTime);
        Dictionary<string, int> GetSessionTagCounts(List<int> queueIds, DateTime startTime, DateTime endTime);


        Dictionary<string, ConversationStateCounts> GetSeekerConnectedCounts(List<int> queueIds, DateTime startTime,
            DateTime endTime);
        /// <summary>
        /// GetChatIntervals keys its interval lists by int. GetChatIntervalsByQueue wraps the same
        /// shape in an outer string key.
        /// </summary>
        Dictionary<int, List<DateTimeInterval>> GetChatIntervals(List<int> queueIds, DateTime startTime, DateTime endTime);
        Dictionary<string, Dictionary<int, List<DateTimeInterval>>> GetChatIntervalsByQueue(List<int> queueIds, DateTime startTime, DateTime endTime);

        /// <summary>
        /// Unlike the other reports, traffic statistics take a single queue id instead of a list.
        /// </summary>
        QueueTrafficStats GetQueueTrafficStatsFor(int queueId, DateTime startTime, DateTime endTime);

        /// <summary>
        /// Returns DateTime and int pairs for the queue list and range.
        /// </summary>
        List<Tuple<DateTime,int>> AgentsAvailableInQueuesOverTimeArchived(List<int> queueIds, DateTime startTime, DateTime endTime);

        List<BestMatchTagSuggestionsReport> SuggestionVotesByRoutingTag(int queueId, DateTime startTime, DateTime endTime);

        void LogReportRequest(string report);
        Dictionary<string, int> GetReportMetrics();
        /// <summary>
        /// Network error counts use the same AgentConversationCount shape as the connected and
        /// abandoned counts.
        /// </summary>
        List<AgentConversationCount> GetAgentNetworkErrorCounts(List<int> queueIds, DateTime startTime, DateTime endTime);


        #endregion
    }
}
