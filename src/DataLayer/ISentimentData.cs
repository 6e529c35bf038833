/*
 * Contract for storing and reading sentiment scores. It stores per-message scores, guest comment
 * scores, and guest and agent aggregates per session, and reads scores keyed by int over a queue
 * list and date range or for one session.
 */
using DataLayer.DTOs.Report;
using System;
using System.Collections.Generic;

namespace DataLayer
{
    public interface ISentimentData
    {
        /// <summary>
        /// The score dictionaries map an int key to double?, so a key can be present with a null
        /// score.
        /// </summary>
        Dictionary<int, double?> GetGuestAggregateSentimentBySession(List<int> queueIds, DateTime startTime, DateTime endTime);
        Dictionary<int, double?> GetAgentAggregateSentimentBySession(List<int> queueIds, DateTime startTime, DateTime endTime);
        Dictionary<int, double?> GetMessageSentimentScores(int sessionId);
        Dictionary<int, double?> GetAverageSentimentScoreBySession(List<int> queueIds, DateTime startTime, DateTime endTime);
        /// <summary>
        /// A single isSeeker switch picks the seeker side or the agent side;
        /// GetMessageSentimentsAndTimes uses the same switch.
        /// </summary>
        Dictionary<int, double?> GetSeekerOrAgentScoreBySession(List<int> queueIds, DateTime startTime, DateTime endTime, bool isSeeker);
        List<TextAnalyticsMessageData> GetMessageSentimentsAndTimes(int sessionId, bool isSeeker);
        List<TextAnalyticsSessionData> GetQueueSentimentDrilldownData(List<int> queueIds, DateTime startTime, DateTime endTime);
        void AddGuestCommentSentimentScore(int sessionId, double sentimentScore);
        void AddMessageSentimentScore(int messageId, double sentimentScore);
        void AddGuestAggregateSentimentScore(int sessionId, double sentimentScore);
        void AddAgentAggregateSentimentScore(int sessionId, double sentimentScore);
    }
}
