/*
 * Lists chat sessions in which an agent went more than three minutes without responding, for
 * either the global view, which adds a queue-name column, or the per-queue view. Both entry points
 * reject ranges longer than a day. Both pass FindIdleSessions to the data layer as the filter each
 * session must pass before it reaches the grid. Live chats are judged against the current time, so
 * the same range can return different rows on each run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;
using DataLayer.Data;
using DataLayer.DTOs;
using SeekerSessionState = Chime.Enums.SeekerState;
using log4net;

namespace Chime.Reports.Analytics
{
    public class ConnectedChatsWithIdleAgents : IQueueReport, IGlobalReport
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        public bool StartOnly
        {
            get { return false; }
        }

        public string Title
        {
            get { return "Chats With No Response From Agent >3 Minutes"; }
        }

        public string ChartType
        {
            get { return "extjsgrid"; }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.ChatAnalytics; }
        }

        public ChartBase Global(ReportParams p)
        {
            // A range of exactly 24 hours is accepted; only longer ranges throw.
            if (p.EndTime - p.StartTime > TimeSpan.FromDays(1))
            {
                throw new Exception("The time range for this report must be less than 24 hours.");
            }

            var sessions = DashboardData.Instance.GetQueueSessionDetailsWithTags2(
                p.QueueIds, 
                p.StartTime, 
                p.EndTime, 
                SessionStateFilter.All, 
                FindIdleSessions);
            var grid = GridHelpers.BasicDetailsGrid(sessions, p.IsCsv, p.Offset);
            // The queue count decides how the queue-name column is added to the finished grid.
            DrillDownHelpers.AddQueueNameColumnForGlobals(p.QueueIds.Count, sessions, grid);
            return grid;
        }


        public ChartBase Queue(ReportParams p)
        {
            if (p.EndTime - p.StartTime > TimeSpan.FromDays(1))
            {
                throw new Exception("The time range for this report must be less than 24 hours.");
            }

            var sessions = DashboardData.Instance.GetQueueSessionDetailsWithTags2(
                p.QueueIds, 
                p.StartTime, 
                p.EndTime, 
                SessionStateFilter.All,
                FindIdleSessions);
            return GridHelpers.BasicDetailsGrid(sessions, p.IsCsv, p.Offset);
        }

        /// <summary>
        /// Gaps are measured only between agent messages, so seeker messages in between neither end
        /// nor start a gap.
        /// </summary>
        private bool FindIdleSessions(Session session)
        {
            var idleTime = TimeSpan.FromMinutes(3);

            //get the agent messages that happened after the agent connected to the chat
            var connectedTime = session.StartedRoutingUTC + session.WaitTime;
            // The connection time is the routing start plus the wait time; only agent messages
            // sent strictly after it count.
            var messages = session.Messages.Where(m => m.SentTime > connectedTime && !m.SentBySeeker).ToList();

            //find messages where the next message was 3+ minutes later, indicating no agent response
            for (var i = 0; i < messages.Count - 1; i++)
            {
                var message = messages[i];
                // Agent messages at 10:00 and 10:04 differ by 4 minutes and make the session
                // match; a gap of exactly 3 minutes does not, since the test is strictly greater.
                var diff = messages[i + 1].SentTime - message.SentTime;

                if (diff > idleTime)
                {
                    return true;
                }
            }

            // If the chat is connected, check if the last message sent was more than 3 minutes ago
            if (session.SeekerStatus == SeekerSessionState.Chatting)
            {
                // For a chat still in progress, silence since the last agent message is measured
                // against the current UTC time. When the agent has sent nothing, silence is
                // measured from the connection time.
                var lastMessage = messages.LastOrDefault();
                Log.Debug($"last message sent: {lastMessage?.SentTime} now: {DateTime.UtcNow} diff: {DateTime.UtcNow - lastMessage?.SentTime}");
                if (lastMessage != null && DateTime.UtcNow - lastMessage.SentTime > idleTime)
                {
                    return true;
                }

                // If no messages were sent, check if 3 minutes passed since the agent connected to the chat
                if (lastMessage == null)
                {
                    var diff = DateTime.UtcNow - connectedTime;
                    if (diff > idleTime)
                    {
                        return true;
                    }
                }
            }

            // An ended session with no long gap between agent messages is not matched, and neither
            // is one where the agent sent nothing.
            return false;
        }
    }
}
