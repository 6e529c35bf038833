/*
 * Charts how many sessions agents answered next to how many each bot deflected, for one queue and
 * time range, and serves the drill-down grids behind each bar. Queue builds a "Routed To Agent"
 * series plus one series per bot. Each series has a single value and a link whose filter parameter
 * is either "Answered" or the bot's id. DrillDown reads that parameter back: "Answered" gives the
 * basic session grid, a numeric value gives the bot detail grid for that bot's deflected sessions,
 * and anything else gives an empty bot grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using Chime.Reports.Basic;
using Chime.ReportUtilities;
using DataLayer;
using DataLayer.Data;
using SeekerState = Chime.Enums.SeekerState;
using DataLayer.DTOs;

namespace Chime.Reports.Bot
{
    public class DeflectedChatsByBot : IQueueReport, IDrillDownReport
    {
        public string Title
        {
            get { return "Deflected Chats by Bot"; }
        }

        public string ChartType
        {
            get
            {
                return "mscolumn3d";
            }
        }

        public bool StartOnly
        {
            get
            {
                return false;
            }
        }

        public ReportCategory Category
        {
            get { return ReportCategory.Bots; }
        }

        public ChartBase Queue(ReportParams p)
        {
            using (var dc = DataExtensions.GetContext())
            {
				string queueName = QueueData.Instance.GetQueueName(p.QueueId);

                // This agent-handled count feeds the first series and comes from sessions in the
                // Answered state, not from deflection records.
                var totalAnswered = dc.Sessions.InQueue(p.QueueId).Between(p.StartTime, p.EndTime).WithState(SeekerState.Answered).Count();

				var botSessions = dc.BotSessionDeflections
                                    .Where(s => s.QueueId == p.QueueId && s.TimestampUtc >= p.StartTime && s.TimestampUtc <= p.EndTime && s.WasDeflected)
                                    .Select(s => new { s.BotRegistry.BotName, s.DeflectedByBotId }).ToList();

                string title = Title + " for " + queueName + " between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted;

                // Distinct compares the anonymous (BotName, DeflectedByBotId) pairs by value, so
                // each pair appears once; for example, records (A,1),(A,1),(B,2) give series A
                // with value 2 and series B with value 1.
                var botSessionsGroup = botSessions.Distinct();
                var data = new Dictionary<string, List<Tuple<string, string>>>();
                data["Routed To Agent"] = new List<Tuple<string, string>> {
                    new Tuple<string, string>(totalAnswered.ToString(), this.DrilldownLink(p.QueueId.ToString(), p.StartTime, p.EndTime, "Answered"))
                };
                // Series are keyed by bot name, so two bot ids sharing a name, or a bot named
                // "Routed To Agent", write to the same entry and the later one stays.
                foreach (var bot in botSessionsGroup)
                    data[bot.BotName] = new List<Tuple<string, string>> {
                        new Tuple<string,string>(botSessions.Count(s => s.DeflectedByBotId == bot.DeflectedByBotId).ToString(), this.DrilldownLink(p.QueueId.ToString(), p.StartTime, p.EndTime, bot.DeflectedByBotId.ToString()))
                    };

                return new MultiSeriesChart(new ChartInfo(title), new[] { queueName }, data);
            }
        }

        public GridResult DrillDown(string parameters)
        {
            var args = new DrillDownArgs2(parameters);            
            var list = new List<DataLayer.DTOs.QueueSessionDetails>();

            if (args.FilterParam == "Answered")
            {
                SessionStateFilter filter = Filters.FilterMap[args.FilterParam];
                list = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, filter);
                list = list.OrderBy(i => i.id).ToList();
                return GridHelpers.BasicDetailsGrid(list);
            }
            else if (int.TryParse(args.FilterParam, out int botId))
            {
                using (var dc = DataExtensions.GetContext())
                {
                    var queueSessionDetails = DashboardData.Instance.GetQueueSessionDetailsWithTags(args.Ids, args.StartTime, args.EndTime, SessionStateFilter.InProgress | SessionStateFilter.EntryDequeued);
                    // Only the first queue id in the arguments is used to match deflection
                    // records, and only this bot's deflected sessions are kept.
                    var botSessions = dc.BotSessionDeflections
                                        .Where(s => s.QueueId == args.Ids.FirstOrDefault() && s.TimestampUtc >= args.StartTime && s.TimestampUtc <= args.EndTime && s.DeflectedByBotId == botId && s.WasDeflected)
                                        .Select(s => new { s.SessionId, s.BotRegistry.BotName, s.StartedTimestampUtc, s.TimestampUtc, s.WasDeflected }).ToList();
                    foreach (var botSession in botSessions)
                    {
                        var item = queueSessionDetails.FirstOrDefault(s => s.id == botSession.SessionId);
                        if (item != null)
                        {
                            item.BotName = botSession.BotName;
                            // A missing bot start time falls back to the session's own duration; a
                            // null result leaves ConnectedTime at zero and the text empty.
                            var time = botSession.TimestampUtc - botSession.StartedTimestampUtc ?? item.SessionEndTime - item.SessionStartTime;
                            item.ConnectedTime = time.GetValueOrDefault();
                            item.connectedTime = time?.ToString("hh\\:mm\\:ss") ?? "";
                            item.Resolved = botSession.WasDeflected;
                            list.Add(item);
                        }
                    }
                    // Sorting by session id gives this grid the same row order as the Answered
                    // drill-down.
                    list = list.OrderBy(i => i.id).ToList();
                    return GridHelpers.BotDetailsGrid(list);
                }
            }
            else
                return GridHelpers.BotDetailsGrid(list);
        }
    }
}
