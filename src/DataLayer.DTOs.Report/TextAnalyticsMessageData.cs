/*
 * Holds one chat message's id, nullable sentiment score, send time and whether the seeker sent it.
 * All values are passed straight in through the constructor and stay settable afterwards.
 */
using System;
using DataLayer.Data;

namespace DataLayer.DTOs.Report
{
    public class TextAnalyticsMessageData
    {
        public TextAnalyticsMessageData(int messageID, double? sentimentScore, DateTime sentTime, bool sentBySeeker )
        {
            this.MessageID = messageID;
            this.SentBySeeker = sentBySeeker;
            this.SentTime = sentTime;
            this.SentimentScore = sentimentScore;

        }
        public int MessageID { get; set; }
        public double? SentimentScore { get; set; }
        public DateTime SentTime { get; set; }
        public bool SentBySeeker { get; set; }
    }
}
