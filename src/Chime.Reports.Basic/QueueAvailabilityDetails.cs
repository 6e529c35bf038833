/*
 * Produces the tabular counterpart of the availability chart: availability records for one queue
 * across the full requested start-to-end range are loaded through a data context and passed to the
 * shared grid helper.
 */
using Chime.FusionCharts;
using Chime.ReportUtilities;
using DataLayer.Data;
using DataLayer.DTOs.Report;
using System;
using System.Collections.Generic;

namespace Chime.Reports.Basic
{
    public class QueueAvailabilityDetails : IQueueReport
    {
        private readonly Func<IDataContext> _getContext;

        public bool StartOnly => false;
        public string Title => "Queue Availability Details";
        public string ChartType => "extjsgrid";
        public ReportCategory Category => ReportCategory.Basic;
        
        public QueueAvailabilityDetails() : this(null) { }

        internal QueueAvailabilityDetails(Func<IDataContext> dataFactory)
        {
            _getContext = dataFactory ?? (() => new SqlDataContext());
        }

        public ChartBase Queue(ReportParams p)
        {
            QueueAvailabilityData rs;
            using (var context = _getContext())
            {
                // Unlike the chart report, events are passed on as loaded, and the range is not
                // capped to one day.
                rs = QueueAvailabilityData.Create(p.QueueId, p.StartTime, p.EndTime, context);
            }
            return GridHelpers.QueueAvailabilityGrid(rs, p.IsCsv, p.Offset);
        }
    }
}
