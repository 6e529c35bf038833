/*
 * Declares QueueFilter and IQueueData. QueueFilter holds flag bits that pick queues by enabled
 * state and platform. IQueueData is the contract for queue administration: converting between ids,
 * URIs, aliases and names, and handling settings, experts, routing, schedules, text resources,
 * standard replies, session tags, alert whitelists, licences and suggestion settings. GetQueueIds
 * takes a QueueFilter that defaults to All (0).
 */
using System;
using System.Collections.Generic;
using DataLayer.DTOs;
using DataLayer.DTOs.Admin;
using DataLayer.DTOs.Queue;
using Chime.Enums;


namespace DataLayer
{
    /// <summary>
    /// Enabled (1), Lync (2), Office365 (4), SignalR (8) and Disabled (16) are distinct powers of
    /// two. The platform combinations add Enabled, so EnabledSignalR is 1 + 8 = 9.
    /// </summary>
    [Flags]
    public enum QueueFilter
    {
        /// <summary>
        /// All is 0, the empty set of bits; AllIds and Definitions are aliases of it.
        /// </summary>
        All = 0,
        Enabled = 1,
        Lync = 2,
        Office365 = 4,
        SignalR = 8,
        EnabledLync = Enabled + Lync,
        EnabledOffice365 = Enabled + Office365,
        EnabledSignalR= Enabled + SignalR,
        /// <summary>
        /// Disabled is declared after the combinations but still has its own bit, 16, so it never
        /// overlaps them.
        /// </summary>
        Disabled = 16,
        /// <summary>
        /// The lowercase alias enabled equals Enabled (1), so a case-sensitive Enum.Parse accepts
        /// both spellings.
        /// </summary>
        AllIds = All, Definitions = All, enabled = Enabled
    }

    /// <summary>
    /// Queues are addressed mainly by integer id. GetQueueUri, GetQueueId and GetQueueIdForAlias
    /// convert between ids and URI strings.
    /// </summary>
    public interface IQueueData
    {
	    string GetQueueUri(int queueId);
	    int GetQueueId(string queueUri);
        bool QueueExists(int queueID);

        List<QueueGridData> GetQueueGridData(List<int> queueIds);
	    List<QueueGridData> GetQueues();
        List<DispatcherGridInfo> GetUnassignedDispatchers();
        List<QueueStandardReply> GetStandardRepliesForQueue(int queueId);
        List<KeyValuePair<int, string>> GetBaseTextResourceIDNames();
        List<KeyValuePair<int, string>> GetStandardReplyTypes();
        QueueSettings GetQueueSettings(int queueId);
        List<QueueSettingsExpert> GetExpertsInQueue(int queueId);
        QueueVirtualAgents GetQueueVirtualAgents(int queueId);
        List<QueueExpertPickerGridData> SearchExperts(string fragment);
        int GetNumberFreeExpertSlotsForQueue(int queueId);
        /// <summary>
        /// Adding, updating and removing experts each take the acting user's id as a nullable int,
        /// so a change need not name who made it.
        /// </summary>
        void AddExpertsToQueue(int queueId, IEnumerable<QueueExpert> expertsToAdd, int? addedById);
        void UpdateExpertsForQueue(int queueId, IEnumerable<QueueExpert> experts, int? updatedById);
        void RemoveExpertFromQueue(int queueId, int expertId, int? removerId);
        RoutingSettings GetRoutingSettingsForQueue(int id);
        void UpdateRoutingSettingsForQueue(int queueId, RoutingSettings settings);
        TextResourceDetails GetBaseTextResource(int id);
        void SetTextResourceForQueue(int queueId, QueueTextResource resource);
        void SetEnabled(int queueId, bool isEnabled);

        QueueBasicSettings GetBasicQueueSettings(int queueId);
        /// <summary>
        /// Returns a ComponentRequiresRestart flag set: None (0) when neither the Queue bit nor the
        /// AlertManager bit is set, and 3 when both are set.
        /// </summary>
        ComponentRequiresRestart SetBasicSettingsForQueue(int queueId, QueueBasicSettings settings);
        void ArchiveQueue(int queueId);
        /// <summary>
        /// Returns the new queue's id as an int. The creator is given by URI, not by id.
        /// </summary>
        int CreateQueue(QueueBasicSettings settings, string creatorUri);
        void AssignInitialQueueWebClient(int queueId);
        int GetDummyDispatcherID();
        /// <summary>
        /// Takes an isScheduled switch and an alwaysOn switch beside the weekly schedule data.
        /// </summary>
        void SetScheduleForQueue(int queueId, bool isScheduled, QueueScheduleData schedule, bool alwaysOn);
        QueueStandardReply GetStandardReply(int replyId);
        void SaveStandardReplyForQueue(int queueId, QueueStandardReply reply);
        void DeleteStandardReply(int replyId);
        List<LyncOnlineQueueInfo> GetAllQueueProcessInfo();
        /// <summary>
        /// Returns id/name pairs as Tuple&lt;int,string&gt;, while QueueNames returns all names in
        /// a Dictionary keyed by queue id.
        /// </summary>
        List<Tuple<int,string>> GetLyncOnlineQueueIdsAndNames();

        List<SessionTag> GetAllSessionTagsForQueue(int queueId);
        SessionTag CreateSessionTagForQueue(int queueId, string tag);
        void DeleteSessionTagForQueue(int queueId, int tagID);
        RoutingParameters GetRoutingParametersForQueue(int queueId);
        string GetRolloverQueueUriForQueue(string queueUri);
        void SetQueueVirtualAgent(int queueId, QueueVirtualAgents queueVirtualAgents);
        List<int> GetQueuesWithVirtualAgent(int vaId);
        string GetQueueName(int queueID);
        
        Dictionary<int, string> QueueNames();

        string LicenceKey(int queueID);

        /// <summary>
        /// A licence key can be looked up by queue id through LicenceKey, or by a licence id
        /// through this method.
        /// </summary>
        string LicenceKeyByLID(int licxID);
        /// <summary>
        /// With no argument the filter is All (0), which sets no filter bits.
        /// </summary>
        List<int> GetQueueIds(QueueFilter filter = QueueFilter.All);

        List<DirectorySearchResult> GetWhitelistedGroupsForQueue(int queueId);
        bool IsWhitelistEnabledForQueue(int queueId);
        QueueAlertSettings GetAlertSettings(int queueId);
        /// <summary>
        /// A whitelisted alert group is added with cn, sam and description, but deleted by sam
        /// alone.
        /// </summary>
        void AddWhitelistedAlertGroupForQueue(int queueId, string cn, string sam, string description);
        void DeleteWhitelistedAlertGroupForQueue(int queueId, string sam);
        QueueWeeklySchedule GetQueueSchedule(int id);
        QueueTextResource GetQueueTextResource(int id);
        AdvancedQueueSettings GetAdvancedQueueSettings(int id);
        void SetAdvancedQueueSettings(int id, AdvancedQueueSettings settings);

        QueueLicense GetQueueLicense(int queueID);
        void SetQueueSuggestionSettings(int queueID, SuggestionSettingsModel model);
        SuggestionSettingsModel GetQueueSuggestionSettings(int queueID);
        int AgentCount(int queue);

        int GetQueueIdForAlias(string queueUri);


    }
}
