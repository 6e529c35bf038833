/*
 * Builds a snapshot of one queue's live status for the system dashboard. Create runs the private
 * constructor and, if any step throws, logs the error and returns null. The constructor starts
 * three lookups on the thread pool, two of them through the dashboard cache, and waits for all
 * three. It then fills the remaining figures from the session cache and the queue controller.
 * Every property is read-only once the object is built.
 */
using ChimeSH.Modules.Dashboard;
using DataLayer;
using DataLayer.DTOs.Dashboard;
using DataLayer.DTOs.Queue;
using log4net;
using QueueBot.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;


namespace ChimeSH.Model.Dashboard
{
    public class SystemDashQueueStatus
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public int ID { get; }
        public String Name { get; }
        public int ExpertsAllocated { get; }
        public int ExpertsConnected { get; }
        public int ExpertsOnline { get; }
        public int SeekersWaiting { get; }
        public int SeekersConnected { get; }
        public TimeSpan AvgWaitSpan { get; }
        /// <summary>
        /// Shows the hours, minutes and seconds of the TimeSpan; for example, 1 minute 5 seconds
        /// gives 00:01:05.
        /// </summary>
        public String AvgWait { get { return AvgWaitSpan.ToString(@"hh\:mm\:ss"); } }
        public TimeSpan AvgDurationSpan { get; }
        public String AvgDuration { get { return AvgDurationSpan.ToString(@"hh\:mm\:ss"); } }
        public TimeSpan LongestWaitSpan { get; }
        public String LongestWait { get { return LongestWaitSpan.ToString(@"hh\:mm\:ss"); } }
        public bool QueueState { get; }
        public int QueueEnabled { get; }

        /// <summary>
        /// A failure in any background lookup reaches this method as an AggregateException from
        /// WaitAll and is caught like any other exception.
        /// </summary>
        public static SystemDashQueueStatus Create(int queueId)
        {
            try
            {
                return new SystemDashQueueStatus(queueId);
            }
            catch (Exception ex)
            {
                Log.Error("Exception in " + ex.TargetSite.Name, ex);
            }
            return null;
        }

        private SystemDashQueueStatus(int queueID)
        {
            // Start tasks
            ID = queueID;
            // The three lookups are independent, so they run at the same time; the Result reads
            // below come only after WaitAll and therefore do not block.
            var statusTask = Task.Run(() => DashboardModule.CachedItem(queueID, DashboardModule.CacheKeys.Status,
                () => DashboardData.Instance.GetQueueStatus(queueID), 30));
            var connectedCountTask = Task.Run(() => DashboardData.Instance.ExpertsConnectedInQueue(queueID));
            var agentsTask = Task.Run(() => DashboardModule.CachedItem(queueID, DashboardModule.CacheKeys.AgentCount,
                () => QueueData.Instance.GetExpertsInQueue(queueID), 30));

            // wait for Task.Run results
            Task.WaitAll(statusTask, connectedCountTask, agentsTask);

            // set ivars with Task results
            var status = statusTask.Result;
            Name = status.Name;
            ExpertsAllocated = status.ExpertsAllocated;
            ExpertsConnected = connectedCountTask.Result;
            // The online count comes from the expert pool rather than the status record, and
            // agents disabled in this queue are excluded first.
            ExpertsOnline = AvailableAgentCountForQueue(queueID, agentsTask.Result);
            SeekersWaiting = SessionCache.Instance.WaitingSessionCount(queueID);
            SeekersConnected = SessionCache.Instance.ConnectedSessionCount(queueID);
            AvgWaitSpan = status.AverageWait;
            AvgDurationSpan = status.AverageDuration;
            LongestWaitSpan = status.LongestWait;
            QueueState = QueueController.IsQueueOnline(queueID);
            QueueEnabled = status.IsEnabled;
        }

        /// <summary>
        /// Counts agents that are not disabled in the queue, are known to the expert pool and are
        /// marked Available. The list is copied first so that RemoveAll leaves the passed-in list,
        /// here the cached lookup result, unchanged.
        /// </summary>
        private static int AvailableAgentCountForQueue(int queue, List<QueueSettingsExpert> agents)
        {
            agents = agents.ToList();
            agents.RemoveAll(a => QueueController.IsExpertDisabledInQueue(queue, a.id));
            int count = 0;
            foreach (var a in agents)
            {
                var expert = QueueBot.Core.ExpertPool.Instance.Get(a.id);
                if ((expert != null) && expert.Available) count++;
            }
            return count;
        }


    }
}
