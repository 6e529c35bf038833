/*
 * Carries one session's id, start time, question, seeker name and three nullable sentiment scores
 * (guest comment, guest aggregate and agent aggregate) as a record whose properties callers set
 * after construction.
 */
using System;
using System.Xml.Serialization;

namespace DataLayer.DTOs.Report
{
    public class TextAnalyticsSessionData
    {
        public int SessionID { get; set; }
        public DateTime SessionStartTime { get; set; }
        public string Question { get; set; }
        public double? GuestCommentSentimentScore { get; set; }
        public double? GuestAggregateSentimentScore { get; set; }
        public double? AgentAggregateSentimentScore { get; set; }
        public string SeekerName { get; set; }
        public TextAnalyticsSessionData() { }
    }
}
