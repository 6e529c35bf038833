/*
 * Reads one queue's disability and availability records through an IDataContext and reduces each
 * kind to a map from expert ID to a boolean. Disability uses an expert's newest record of any age,
 * while availability looks only at records from the last seven days. The calculator keeps the
 * context it is given and disposes it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataLayer
{
    using Data;

    public class AgentAvailabilityCalculator : IDisposable
    {
        protected IDataContext DB;
        protected readonly int QueueId;
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        protected internal AgentAvailabilityCalculator(IDataContext db, int queueId)
        {
            DB = db;
            QueueId = queueId;
        }

        /// <summary>
        /// For each expert with records in this queue, only the newest by Timestamp counts, and the
        /// value is true when that record has BecameAvailable false; experts with no records are
        /// absent from the map.
        /// </summary>
        public Dictionary<int, bool> AgentDisabledStates()
        {
            return DB.Repository<QueueAgentDisability>().Where(qad => qad.QueueID == QueueId)
                .GroupBy(qad => qad.ExpertID, (expertId, ds) => new
                    {
                        expertId,
                        becameDisabled = ds.OrderByDescending(d => d.Timestamp).Select(d => !d.BecameAvailable).FirstOrDefault()
                    }).ToDictionary(k => k.expertId, v => v.becameDisabled);
        }

        public Dictionary<int, bool> AgentAvailabilityStates()
        {
            Dictionary<int, bool> agentStates = new Dictionary<int, bool>();

            try
            {
                // first find the most recent available status timestamp for each expert any availability in the last week
                var minTimestampLimit = DateTime.UtcNow.AddDays(-7);
                // A row is kept only when its timestamp equals that expert's newest timestamp
                // after the cutoff, so ties at that timestamp can yield several rows for one
                // expert.
                var mostRecentAgentAvailability =
                    from qaa in DB.Repository<QueueAgentAvailability>()
                    where qaa.QueueID == QueueId
                    where qaa.Timestamp == (
                        from qaa2 in DB.Repository<QueueAgentAvailability>()
                        where (qaa2.Timestamp > minTimestampLimit && qaa2.ExpertID == qaa.ExpertID && qaa2.QueueID == QueueId)
                        select qaa2.Timestamp).Max()
                    select qaa;

                // then lookup their status
                var expertAvailabilityStates =
                    from mostRecentAA in mostRecentAgentAvailability
                    select new
                    {
                        ExpertID = mostRecentAA.ExpertID,
                        BecameAvailable = mostRecentAA.BecameAvailable
                    };

                // create our lookup table of experts to status
                foreach (var expertAvailabilityState in expertAvailabilityStates.ToList())
                {
                    bool keyCheck;
                    // When an expert appears more than once, the first value stays and a differing
                    // later one is only logged.
                    if (agentStates.TryGetValue(expertAvailabilityState.ExpertID, out keyCheck))
                    {
                        if (keyCheck != expertAvailabilityState.BecameAvailable)
                        {
                            Log.WarnFormat("mismatched availability records for expert {0} in queue {1}", expertAvailabilityState.ExpertID, QueueId);
                        }
                    }
                    else
                    {
                        agentStates[expertAvailabilityState.ExpertID] = expertAvailabilityState.BecameAvailable;
                    }
                }                
            }
            catch (Exception x)
            {
                // Errors are logged, not thrown, so callers get whatever entries were added before
                // the failure.
                Log.Error("Exception in " + x.TargetSite.Name, x);
            }

            return agentStates;
        }

        public void Dispose()
        {
            if (DB != null)
            {
                DB.Dispose();
                // Clearing DB makes a second Dispose call do nothing.
                DB = null;
            }
        }
    }
}
