using ChimeSH.Modules;
using DataLayer;
using Nancy;
using System;


namespace ChimeSH.Model.Dashboard
{
    public class QueueDetailsParams
    {
        public QueueDetailsParams(Request request, bool monitoring = false)
        {
            Id = NancyUtils.GetQueryParam(request, "id", -1);
            if (request.Query["startDate"] != null)
            {
                StartDate = DateTime.Parse(request.Query["startDate"]);
                StartDate = StartDate.ToUniversalTime();
            } else
            {
                // Default to yesterday
                StartDate = DateTime.UtcNow.AddDays(-1);
            }
            Filter = GetFilter((string)request.Query["stateFilter"] ?? 
                (monitoring ? "waiting_connected" : "all"));
        }

        /// <summary>
        /// Gets the only provided queueId since no request object is available
        /// </summary>
        /// <param name="queueId">queue id</param>
        internal QueueDetailsParams(int queueId)
        {
            this.Id = queueId;
            Filter = SessionStateFilter.WaitingConnected;
            StartDate = DateTime.UtcNow.AddDays(-1);
        }

        public int Id { get; }

        public SessionStateFilter Filter { get; }
        public DateTime StartDate { get; }

        internal static SessionStateFilter GetFilter(string stateFilter)
        {
            switch (stateFilter)
            {
                case "waiting":
                    return SessionStateFilter.Waiting;
                case "dropped":
                    return SessionStateFilter.Dropped;
                case "connected":
                    return SessionStateFilter.Connected;
                case "disconnected":
                    return SessionStateFilter.Disconnected;
                case "completed":
                    return SessionStateFilter.Completed;
                case "rolledOver":
                    return SessionStateFilter.RolledOver;
                case "timedout":
                    return SessionStateFilter.TimedOut;
                case "waiting_connected":
                    return SessionStateFilter.WaitingConnected;
                case "queueUnavailable":
                    return SessionStateFilter.QueueUnavailable;
                case "deflected":
                    return SessionStateFilter.Deflected;
                case "prechat":
                    return SessionStateFilter.PreChatVirtualAgent;
                default:
                    return SessionStateFilter.All;
            }
        }

    }
}
