/*
 * Contract for reading expert identity, memberships and details, a session's messages, uploaded
 * files, tags and comments, and per-agent statistics over a start/stop range. It also covers
 * enabling or disabling an expert in a queue.
 */
using System;
using System.Collections.Generic;

using DataLayer.DTOs.Expert;
using DataLayer.DTOs.Admin;
using DataLayer.DTOs;
using DataLayer.DTOs.Report;

namespace DataLayer
{
    public interface IExpertData
    {
	    /// <summary>
	    /// An expert URI can be fetched by login name or by expert id.
	    /// </summary>
	    string GetExpertUri(string loginName);
        string GetExpertUri(int expertID);
        int GetExpertIdLoginName(string loginName);
        ExpertMembershipDetails GetExpertMembershipsLoginName(string loginName);

        ExpertBasicData GetExpertBasicData(string uri);

        ExpertDetails GetExpertDetails(int expertId);

        List<ConversationMessage> GetSessionMessages(int sessionID);

        List<UploadedFileId> GetUploadedFiles(int sessionID);
        
        /// <summary>
        /// The per-agent statistics share the same userID, queueID, start and stop. One range can
        /// therefore drive the conversation count, the ASA, the average and total chat durations
        /// and the timeline of answered chats.
        /// </summary>
        int AgentConversationCount(int userID, int queueID, DateTime start, DateTime stop);
        TimeSpan ASAForAgent(int userID, int queueID, DateTime start, DateTime stop);
        TimeSpan AverageChatDurationForAgent(int userID, int queueID, DateTime start, DateTime stop);
        TimeSpan TotalChatDurationForAgent(int userID, int queueID, DateTime start, DateTime stop);
        List<DateTime> ChatsAnsweredByAgentOverTime(int userID, int queueID, DateTime start, DateTime stop);

        List<SessionGridData> ConversationDataForAgent(int userID, int queueID, DateTime start, DateTime stop);

        List<SessionTag> GetSessionTags(int sessionID);
        List<SessionComment> GetSessionComments(int sessionID);

        string GetExpertDisplayName(int expertId);

        /// <summary>
        /// The acting agent's id is optional and defaults to null, so a caller need not name who
        /// made the change; EnableExpert works the same way.
        /// </summary>
        void DisableExpert(int expertId, int queueId, int? disabledByAgentId = null);
        void EnableExpert(int expertId, int queueId, int? enabledByAgentId = null);

        List<SessionDetailsTemp> ActiveSessionGuidsForExpertInQueue(int expertId, int queueId);
        List<string> GetQueueURIsForExpert(string expertUri);
        List<int> GetQueueIDsForExpert(string expertUri);
        /// <summary>
        /// Converts an expert's Guid to the integer id that the other members take.
        /// </summary>
        int GetExpertIdFromGuid(Guid expertGuid);
    }
}
