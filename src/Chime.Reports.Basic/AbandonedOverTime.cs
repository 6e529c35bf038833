/*
 * Counts declined or ignored chats per time interval for one or more queues and plots them as a
 * line, with each point linking to a drill-down over that interval. The global and queue entry
 * points share one implementation, so both take their queue list from the report parameters.
 */
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;

using Enums = Chime.Enums;

namespace Chime.Reports.Basic
{
   public class AbandonedOverTime : IGlobalReport, IQueueReport, IDrillDownReport 
   {
      public bool StartOnly
      {
         get { return false; }
      }

      public string Title 
      { 
         get { return "Declined/Ignored Over Time"; } 
      }

      public string ChartType 
      { 
         get { return "line"; } 
      }

      public ReportCategory Category
      {
         get { return ReportCategory.CustomerContact; }
      }

      public ChartBase Global(ReportParams p)
      {
         return GetAbandonedOverTime(p);
      }

      public ChartBase Queue(ReportParams p)
      {
         return GetAbandonedOverTime(p);
      }

      private Chart GetAbandonedOverTime(ReportParams p)
      {
         var intervalInfo = Chime.Utils.ReportTimeUtilities.GetFormatAndIntervals(p.StartTime, p.EndTime, p.Offset);
         var abandons = ReportData.Instance.GetAbandonedSessionStartTimes(p.QueueIds, p.StartTime, p.EndTime);
         string queueIdStr = p.QueueIds.ConcatQueueIds();

         // Each point counts abandoned start times within the interval, bounds inclusive. Its
         // label goes through the parameters' date conversion for both chart and CSV output, and
         // the link carries every queue id joined into one string.
         var val = intervalInfo.Intervals.Select(r => new ChartData(p.ConvertDate(r.Item1, "O"), 
            abandons.Count(s => s >= r.Item1 && s <= r.Item2).ToString(CultureInfo.InvariantCulture),
            this.DrilldownLink(queueIdStr, r.Item1, r.Item2))).ToArray();

         var chartInfo = ChartInfo.IntData(Title + " between " + p.StartTimeFormatted + " and " + p.EndTimeFormatted);
         var chart = new Chart(chartInfo, val);

         // CSV output needs explicit headings naming the time zone.
         if (p.IsCsv)
         {
            chart.CsvHeadings.Add("Date " + p.Offset.DisplayName);
            chart.CsvHeadings.Add("Declined/Ignored Chats");
         }

         return chart;
      }

      public GridResult DrillDown(string parameters)
      {
         return DrillDownHelpers.Abandoned(parameters);
      }
   }
}
