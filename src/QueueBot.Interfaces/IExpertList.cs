using Chime.Enums;
using static DataLayer.DTOs.QueueRecord;
using Chime.Utils;
using System;
using System.Collections.Generic;

namespace QueueBot.Interfaces
{
    public interface IExpertList
    {
        /// <summary>
        /// Disabled experts are not loaded yet
        /// </summary>
        IEnumerable<IExpert> DisabledExperts { get; }
        int ExpertCount { get; }
        /// <summary>
        /// A list of the Experts URI
        /// </summary>
        List<string> ExpertUris { get; }
        /// <summary>
        /// A list of the Expert's Login names
        /// </summary>
        IEnumerable<string> ExpertLoginNames { get; }
        /// <summary>
        /// should only appear online if queue is enabled!!
        /// </summary>
        bool NoExpertsAvailable { get; }
        bool AnyExpertsAvailable { get; }
        int AvailableExpertCount { get; }
        int ConnectedExpertCount { get; }
        IEnumerable<IExpert> AvailableExperts { get; }
        IEnumerable<IExpert> OfflineExperts { get; }
        IEnumerable<IExpert> ExpertsNotFullyUtilized { get; }
        bool AllExpertsAtMaxConcurrent { get; }
        IEnumerable<IExpert> ExpertsNotMaxedForDay { get; }
        bool AllExpertsMaxedForDay { get; }
        IReadOnlyList<IExpert> AllExperts { get; }

        /// <summary>
        /// The associated queue listener.
        /// </summary>
        IQueueListener QueueListener { get; }

        /// <summary>
        /// Two lookups: one by URI, one by expert ID.
        /// </summary>
        IExpert this[string expertUri] { get; }
        IExpert this[int expertID] { get; }

        IExpert GetByLoginName(string expertName);
        /// <summary>
        /// Both events pass the affected expert as the argument.
        /// </summary>
        event EventHandler<IExpert> ExpertAdded, ExpertRemoved;
        void Initialize(IEnumerable<QueueRecordExpert> queueExperts);
        void UpdateExpertList();
        bool Contains(string uri);
        bool IsActiveExpertInQueue(string uri);
        IExpert[][] SortExpertsByPriorityLevels(HashSet<IExpert> expertsToInclude);
        void DisableExpert(int expertId);
        void EnableExpert(int expertId);
        /// <summary>
        /// The default is the enum's zero value.
        /// </summary>
        void DebugLogExperts(LogLevel level = default(LogLevel));
        bool IsDisabled(string uri);
        AgentRoles GetRole(string expertURI);
    }
}
