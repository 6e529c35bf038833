/*
 * Serves seeker pages and data for the dashboard. It offers a redirect to the client-side guest
 * page, plus JSON chat history, seeker info and a chart of chat counts. Each is read from
 * DashboardData by seeker and queue id. Every handler calls RequiresMSOwinAuthentication itself
 * before doing any work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using Chime.FusionCharts;
using Chime.Utils;
using Nancy;
using Nancy.Responses;
using Nancy.Security;

namespace ChimeSH.Modules.Dashboard
{
    /// <summary>
    /// This Module allows the user to see details about a seeker.
    /// </summary>
    public class SeekerDashboardModule : NancyModule
    {
        public SeekerDashboardModule()
        {
            Get["/Dashboard/GetSeekerChatHistory"] = GetSeekerChatHistory;
            Get["/Dashboard/GetSeekerData"] = GetSeekerData;
            Get["/Dashboard/GetSeekerChart"] = GetSeekerChart;
            Get["/Home/SeekerDetails"] = SeekerDetails;
        }

        private dynamic SeekerDetails(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchView((object)parameters, p =>
            {
                // A missing seeker query value becomes an empty string, which gives a redirect to
                // "~/#!/guest/".
                string seeker = (string)Request.Query["seeker"] ?? "";
                return Response.AsRedirect("~/#!/guest/" + seeker, RedirectResponse.RedirectType.SeeOther);
            });
        }

        private dynamic GetSeekerChatHistory(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson((object)parameters, p =>
            {
                // -1 is passed as the fallback for seekerID and queueID, and the value goes to
                // DashboardData unchanged.
                int seekerId = NancyUtils.GetQueryParam(Request, "seekerID", -1);
                int queueId = NancyUtils.GetQueryParam(Request, "queueID", -1);
                return NancyUtils.JsonResponse(DashboardData.Instance.GetSeekerChatHistory(seekerId, queueId));
            });
        }

        private dynamic GetSeekerData(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson((object)parameters, p =>
            {
                int seekerId = NancyUtils.GetQueryParam(Request, "seekerID", -1);
                int queueId = NancyUtils.GetQueryParam(Request, "queueID", -1);
                return NancyUtils.JsonResponse(DashboardData.Instance.GetSeekerInfo(seekerId, queueId));
            });
        }

        private dynamic GetSeekerChart(dynamic parameters)
        {
            this.RequiresMSOwinAuthentication();
            return this.TryCatchJson((object)parameters, p =>
            {
                int seekerId = NancyUtils.GetQueryParam(Request, "seekerID", -1);
                int queueId = NancyUtils.GetQueryParam(Request, "queueID", -1);
                List<DateTime> sessions = DashboardData.Instance.SeekerChatsOverTime(seekerId, queueId);
                // With no chats there is no start time, so a placeholder chart with no data points
                // is returned.
                if (sessions.Count == 0)
                {
                    return NancyUtils.JsonResponse(new Chart(new ChartInfo("No Chats for the Queue", "", "", 1), new ChartData[0]));
                }

                // The first entry in the list is the chart's start, and the range runs from there
                // to the current UTC time.
                DateTime start = sessions.FirstOrDefault();
                DateTime end = DateTime.UtcNow;
                FormatAndIntervals formatAndIntervals = ReportTimeUtilities.GetFormatAndIntervals(start, end, null);

                // Count the chats in each interval
                var points = formatAndIntervals.Intervals.Select(r => new
                {
                    label = r.Item1.ToString("O"),
                    count = sessions.Count(s => s >= r.Item1 && s <= r.Item2)
                }).ToArray();

                // Times are converted to local time only for the title, using the format chosen
                // along with the intervals.
                string title = $"Chats between {start.ToLocalTime().ToString(formatAndIntervals.FormatString)} and {end.ToLocalTime().ToString(formatAndIntervals.FormatString)}";
                // Each point's label is the interval start in round-trip format, and its value is
                // the count as text.
                ChartData[] data = points.Select(t => new ChartData(t.label, t.count.ToString(), "#")).ToArray();
                return NancyUtils.JsonResponse(new Chart(ChartInfo.IntData(title), data));
            });
        }
    }
}
