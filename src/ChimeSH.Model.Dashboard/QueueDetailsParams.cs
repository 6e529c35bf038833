/*
 * Reads queue-details options from a Nancy request's query string: the queue id, a start date and
 * a session-state filter, each with a fallback when absent. A second constructor fills the same
 * values for a known queue id without a request.
 */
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
            // Passes -1 as the fallback value for id.
            Id = NancyUtils.GetQueryParam(request, "id", -1);
            if (request.Query["startDate"] != null)
            {
                // DateTime.Parse throws on text it can't read; the parsed value is then converted
                // to UTC, and a value with no zone information is treated as local time.
                StartDate = DateTime.Parse(request.Query["startDate"]);
                StartDate = StartDate.ToUniversalTime();
            } else
            {
                // Default to yesterday
                StartDate = DateTime.UtcNow.AddDays(-1);
            }
            // A missing stateFilter means waiting_connected for monitoring requests and all
            // otherwise.
            Filter = GetFilter((string)request.Query["stateFilter"] ?? 
                (monitoring ? "waiting_connected" : "all"));
        }

        /// <summary>
        /// Gets the only provided queueId since no request object is available
        /// </summary>
        /// <param name="queueId">queue id</param>
        internal QueueDetailsParams(int queueId)
        {
            // Uses the same values the request constructor gives a monitoring request with no
            // parameters: waiting_connected and the last 24 hours.
            this.Id = queueId;
            Filter = SessionStateFilter.waiting_connected;
            StartDate = DateTime.UtcNow.AddDays(-1);
        }

        public int Id { get; }

        public SessionStateFilter Filter { get; }
        public DateTime StartDate { get; }

        /// <summary>
        /// Matching is exact and case-sensitive; any other text, including null, maps to all.
        /// </summary>
        internal static SessionStateFilter GetFilter(string stateFilter)
        {
            switch (stateFilter)
            {
                case "waiting":
                    return SessionStateFilter.waiting;
                case "dropped":
                    return SessionStateFilter.dropped;
                case "connected":
                    return SessionStateFilter.connected;
                case "disconnected":
                    return SessionStateFilter.disconnected;
                case "completed":
                    return SessionStateFilter.completed;
                case "rolledOver":
                    return SessionStateFilter.rolledOver;
                case "timedout":
                    return SessionStateFilter.timedout;
                case "waiting_connected":
                    return SessionStateFilter.waiting_connected;
                case "queueUnavailable":
                    return SessionStateFilter.queueUnavailable;
                case "deflected":
                    return SessionStateFilter.deflected;
                case "prechat":
                    return SessionStateFilter.prechat;
                default:
                    return SessionStateFilter.all;
            }
        }

    }
}
