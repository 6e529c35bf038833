/*
 * Reduces a list of session timings to three figures: average connected time, average wait time
 * and longest wait. Each average covers only the sessions that have that time, and an empty list,
 * or one with no such times, leaves the figure at zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using log4net;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Dashboard
{
    public class QueueStatusDurations
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        public QueueStatusDurations(List<QueueSessionsTemp> queueSessions)
        {
            var connectedTs = TimeSpan.Zero;
            var waitTs = TimeSpan.Zero;
            var longestWaitTs = TimeSpan.Zero;

            if (queueSessions.Any())
            {
                var connectedTimes = queueSessions.Where(s => s.ConnectedTime.HasValue).Select(s => s.ConnectedTime)
                        .ToList();
                if (connectedTimes.Any())
                {
                    try
                    {
                        // Averages in seconds and converts back; if TimeSpan.FromSeconds
                        // overflows, the error is logged and the average stays zero.
                        connectedTs = TimeSpan.FromSeconds(connectedTimes.Average(ts => ts.GetValueOrDefault().TotalSeconds));
                    }
                    catch (OverflowException e)
                    {
                        Log.Error("Exception in " + e.TargetSite.Name, e);
                    }
                }
                var waitTimes = queueSessions.Where(s => s.WaitTime.HasValue).Select(s => s.WaitTime).ToList();
                if (waitTimes.Any())
                {
                    try
                    {
                        // Works like the connected average: waits of 30 s, none and 90 s average
                        // to 60 s, since the missing one is skipped.
                        waitTs = TimeSpan.FromSeconds(waitTimes.Average(ts => ts.GetValueOrDefault().TotalSeconds));
                    }
                    catch (OverflowException e)
                    {
                        Log.Error("Exception in " + e.TargetSite.Name, e);
                    }
                    
                }

                // Here a missing wait counts as zero, so 30 s, none and 90 s give 90 s; Max cannot
                // fail on an empty list because the list was checked first.
                longestWaitTs = queueSessions.Select(s => s.WaitTime.GetValueOrDefault()).Max();
            }

            AvgConnected = connectedTs;
            AvgWait = waitTs;
            LongestWait = longestWaitTs;
        }

        public TimeSpan AvgConnected { get; set; }

        public TimeSpan AvgWait { get; set; }

        public TimeSpan LongestWait { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
