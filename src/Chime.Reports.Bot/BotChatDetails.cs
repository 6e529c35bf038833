/*
 * Builds a grid of bot-handled sessions for one queue and time range. It loads in-progress and
 * dequeued session details for the requested queues, then loads the bot deflection records for the
 * single queue. For each record that matches a loaded session by id, it copies the bot name, bot
 * connected time and deflection result onto that session before passing the list to the grid
 * helper.
 */
using System.Collections.Generic;
using System.Linq;
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;
using DataLayer.Data;

namespace Chime.Reports.Bot
{
	public class BotChatDetails : IQueueReport
	{
		public string Title
		{
			get { return "Bot Chat Details"; }
		}

		public string ChartType
		{
			get
			{
				return "extjsgrid";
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
			string queueName = QueueData.Instance.GetQueueName(p.QueueId);
			using (var dc = DataExtensions.GetContext())
			{
				List<DataLayer.DTOs.QueueSessionDetails> queueSessionDetails = DashboardData.Instance.GetQueueSessionDetailsWithTags(p.QueueIds, p.StartTime, p.EndTime, SessionStateFilter.InProgress | SessionStateFilter.EntryDequeued);
				var botSessions = dc.BotSessionDeflections
                                    .Where(s => s.QueueId == p.QueueId && s.TimestampUtc >= p.StartTime && s.TimestampUtc <= p.EndTime)
                                    .Select(s => new { s.SessionId, s.BotRegistry.BotName, s.StartedTimestampUtc, s.TimestampUtc, s.WasDeflected }).ToList();

				var list = new List<DataLayer.DTOs.QueueSessionDetails>();
				foreach (var botSession in botSessions)
                {
					// Bot records whose session is not among the loaded details are skipped, and
					// matched detail objects are changed in place.
					var item = queueSessionDetails.FirstOrDefault(s => s.id == botSession.SessionId);
					if (item != null)
                    {
						item.BotName = botSession.BotName;
						// Subtraction binds before ??, so when the bot start time is missing, the
						// session's own end minus start is used instead; for example, a session
						// from 10:00 to 10:05 gives 00:05:00.
						var time = botSession.TimestampUtc - botSession.StartedTimestampUtc ?? item.SessionEndTime - item.SessionStartTime;
						item.ConnectedTime = time.GetValueOrDefault();
						item.connectedTime = time?.ToString("hh\\:mm\\:ss") ?? "";
						item.Resolved = botSession.WasDeflected;
						list.Add(item);
                    }
                }
				
				return GridHelpers.BotDetailsGrid(list, p.IsCsv, p.Offset);
			}
        }
    }
}
