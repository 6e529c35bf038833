/*
 * Declares the data layer's contracts: a DataSourceType enum and six interfaces, each grouping the
 * operations for one area: session export, administration, agent availability, alerts, skill tags
 * and chat rooms. Only signatures appear here, so the behavior of every call comes from whichever
 * class implements the interface, and callers can depend on the interface rather than on a
 * concrete store. Many members are keyed by integer ids or by uri/sip strings and exchange DTOs
 * from the DataLayer.DTOs namespaces.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Threading;
using System.Threading.Tasks;
using Chime.Utils;
using DataLayer.DTOs;
using DataLayer.DTOs.Admin;
using DataLayer.DTOs.Alert;
using DataLayer.DTOs.Dashboard;
using DataLayer.DTOs.Queue;


namespace DataLayer
{
    /// <summary>
    /// Each member has an explicit value, so its integer stays fixed even if members are reordered
    /// or new ones are added. That matters wherever the enum is cast to or from int.
    /// </summary>
    public enum DataSourceType
    {
        SQL = 0,
        SQLite = 1,
        InMemory = 2
    }
    /// <summary>
    /// Two reads keyed by one integer session id: one returns a SessionExportData and the other
    /// returns the session's chat messages as a list.
    /// </summary>
    public interface IAPIData
    {
        SessionExportData GetSessionData(int sessionID);
        List<ChatMessage> GetSessionChatMessages(int sessionId);
    }

    /// <summary>
    /// Covers lookups, creation, updates, archiving, restoring and hard deletes for experts,
    /// dispatchers, licenses, text resources, web clients, bots and QnA knowledge bases.
    /// </summary>
    public interface IAdminData
    {
        /// <summary>
        /// These lookup lists, and GetNotifications, return id/name pairs as KeyValuePair&lt;int,
        /// string&gt;.
        /// </summary>
        List<KeyValuePair<int, string>> GetDispatcherTypes();
        List<KeyValuePair<int, string>> GetChannelTypes();
        List<KeyValuePair<int, string>> GetLanguages();
        List<object> GetChimeLanguages();
        void CreateLanguage(string languageName, string direction);
        string GetLanguage(int languageID);
        List<KeyValuePair<int, string>> GetNotifications();
        List<ExpertGridInfo> GetExperts();
        int GetExpertID(string uri);
        void CreateExpert(CreateExpertModel model, string creatorUri);
        void UpdateExpert(CreateExpertModel model, string updaterUri);
        ExpertModalInfo GetExpert(int id);
        void ArchiveExpert(int expertId);
        /// <summary>
        /// Takes the shared properties once in commonProps plus a two-level string dictionary of
        /// per-expert values, and returns a string whose content the implementation defines.
        /// </summary>
        string CreateExperts(CreateExpertGroupModel commonProps, Dictionary<string, Dictionary<string, string>> expertData);
        List<DispatcherGridInfo> GetDispatchers();
        DispatcherModalInfo GetDispatcher(int id);
        List<DispatcherModalInfo> GetAliases(int id);
        string GetDispatcherPassword(string sip);
        void UpdateDispatcher(UpdateDispatcherModel model);
        void CreateDispatcher(CreateDispatcherModel model);
        void ArchiveDispatcher(int dispatcherId);
        List<LicenseGridData> GetLicenseGridData();
        List<QueueLicense> GetFreeLicenses();
        string AddLicenses(IEnumerable<LicenseKey> licenseKeys);
        void UpgradeLicense(int licID, string newKey);
        List<TextResourceGridInfo> GetTextResourceGridInfo();
        /// <summary>
        /// GetTextResource is overloaded, so a resource can be fetched by integer id or by string
        /// name.
        /// </summary>
        TextResourceDetails GetTextResource(int id);
        TextResourceDetails GetTextResource(string name);
        void CreateTextResource(TextResourceDetails model);
        void UpdateTextResource(TextResourceDetails model);
        void DeleteTextResource(int id);
        List<ArchivedQueue> GetArchivedQueues();
        List<ArchivedExpert> GetArchivedExperts();
        List<DispatcherGridInfo> GetArchivedDispatchers();
        void UnArchiveQueue(int id);
        void UnArchiveExpert(int id);
        void UnArchiveDispatcher(int id);
        List<WebClientListModel> GetWebClientModels();
        WebClientModel GetWebClientModel(int id);
        void CreateWebClientModel(CreateWebClientModel model);
        void UpdateWebClientModel(WebClientModel model);
        void DeleteWebClientModel(int id);
        int GetWebClientForQueue(int queueID);
        List<string> GetQueuesAssignedToWebClient(int webclientID);
        Binary GetWebClientImage(int webclientID);
        /// <summary>
        /// Do not use for experts unless database recovery and testing. Use ArchiveExpert instead.
        /// </summary>
        /// <param name="expertId"></param>
        void HardDeleteExpert(int expertId);
        /// <summary>
        /// Takes a queue id and a DateTime filter and returns a string, unlike the other delete
        /// members, which return nothing.
        /// </summary>
        string ClearOldSessions(int queueId, System.DateTime dateFilter);
        void HardDeleteDispatcher(int channelId);
        /// <summary>
        /// withPw is optional and defaults to false, so callers get the other variant only by
        /// passing true.
        /// </summary>
        List<BotRegistryInfo> GetBots(bool withPw = false);
        BotRegistryInfo GetBot(int botId);
        void CreateBot(BotRegistryInfo bot);
        /// <summary>
        /// UpdateBot returns a List&lt;int&gt; and DeleteBot returns an IEnumerable&lt;int&gt;. An
        /// IEnumerable may be evaluated lazily, so a caller that enumerates the DeleteBot result
        /// more than once should materialize it first.
        /// </summary>
        List<int> UpdateBot(BotRegistryInfo bot);
        IEnumerable<int> DeleteBot(int botId);
        List<QnAKnowledgeBaseInfo> GetQnAKnowledgeBases();
        QnAKnowledgeBaseInfo GetQnAKnowledgeBase(int kbid);
        void UpdateQnAKnowledgeBase(Data.QnAKnowledgeBase kb);
        void DeleteKnowledgeBase(int kbid);
        void CreateKnowledgeBase(Data.QnAKnowledgeBase kb);
        void CreateQueueKnowledgeBaseJoin(QueueKnowledgebaseJoinsInfo knowledgeBaseJoin);
        void DeleteQueueKnowledgeBaseJoin(int kbjid);
        void DeleteAllkbJoins(int kbid);
        List<QueueKnowledgebaseJoinsInfo> GetQueueKnowledgeBaseJoin(int queueid);
        /// <summary>
        /// The id overload has no default for top, so callers must pass it. The overload taking a
        /// QnAKnowledgeBaseInfo defaults top to 1. Both are asynchronous and accept a
        /// CancellationToken.
        /// </summary>
        Task<string> GetQnAResponseAsync(int kbid, string question, CancellationToken cancellationToken, int top);
        Task<string> GetQnAResponseAsync(QnAKnowledgeBaseInfo kb, string question, CancellationToken cancellationToken, int top = 1);
    }

    public interface IAgentAvailabilityData
    {
        QueueInfo GetQueueInfo(int queueId);
        List<int> AgentsInQueueAt(int queueId, System.DateTime start);
        Dictionary<int, Agent> GetAgentsInQueue(int queueId);
        /// <summary>
        /// The agents parameter has the same type that GetAgentsInQueue returns, so that result can
        /// be passed straight in along with the start and end of the time window.
        /// </summary>
        Dictionary<int, List<ExpertQueueAvailabilityRecord>> PresenceHistoryForAgents(
            int queueId, 
            Dictionary<int, Agent> agents, 
            System.DateTime startTime, 
            System.DateTime endTime);
    }

    /// <summary>
    /// Many members identify one delivery by the pair alertId and deliveryId, so both values must
    /// be supplied together.
    /// </summary>
    public interface IAlertData
    {
        void PostAlert(EnhancedAlertModel model, string creatorSip);
        List<RecipientAddress> GetRecipientsWithPendingAlertsForQueue(int queueId);
        List<AlertInstance> GetAlertsForRecipientFromQueue(string recipientUri, int queueId);
        void MarkFailed(int alertId, int deliveryId);
        void PostponeAlertsForOfflineRecipients(int queueId, IEnumerable<int> deliveryIds);
        /// <summary>
        /// byEmail defaults to false, so a plain MarkSent call does not set it.
        /// </summary>
        void MarkSent(int alertId, int deliveryId, bool byEmail = false);
        void MarkViewed(int alertId, int deliveryId);
        /// <summary>
        /// settings defaults to null and may be omitted; the method returns an int.
        /// </summary>
        int SaveTemplate(int queueId, List<AlertContentModel> contents, bool isHighPriority, string recipients, EnhancedAlertSettings settings = null);
        List<AlertTemplateData> GetAlertTemplates(int queueId);
        AlertTemplateData GetAlertTemplate(int templateId);
        /// <summary>
        /// page and pageSize both default to -1 when omitted. The result pairs an int with the list
        /// of AlertListRecord rows.
        /// </summary>
        Tuple<int, List<AlertListRecord>> GetAlerts(int queueId, int page = -1, int pageSize = -1);
        QueueLoginCredentials GetLoginCredentialsForQueue(int queueId);
        List<QueueLoginCredentials> GetAliasesFor(int id);
        QueueLoginCredentials GetAliasCredsFor(string uri);
        void StopAlert(int alertID);
        void DeleteAlert(int alertId);
        void DeleteAlerts(List<int> alerts);
        void DeleteAlertTemplate(int alertTemplateId);
        List<AlertInstance> GetExpiredAlerts(int queueId);
        AlertInstance GetAlertInstance(int alertId, int deliveryId);
        AlertListRecord GetAlert(int alertId);
        /// <summary>
        /// The return type is nullable, so callers must handle a null result before using it as a
        /// queue id.
        /// </summary>
        int? GetAlertQueueId(int alertId);
        AlertDeliveryStatRecord GetAlertDeliveryStats(int alertId);
        void AckResponse(int alertId, int deliveryId, AlertResponseOptions response);
        List<AlertListRecord> GetAlertsForGuest(string recipientUri, int queueId);
        Dictionary<string, List<AlertInstance>> GetPendingAlertsByRecipient(int queueId);
        List<int> GetActiveAlertIds(int queueId);
        void LogRecipientPresence(int deliveryId, int presenceValue);
        bool SetDisplayName(string sipUri, string dn);
        IEnumerable<string> GetNullRecipientDisplayNameUris();
        void LockAlerts(List<int> deliveryIds);
    }

    /// <summary>
    /// Implementers must also supply every member inherited from ITestableData.
    /// </summary>
    public interface IBestMatchData : ITestableData
    {
        List<SkillTag> GetAllSkills();
        List<SkillTag> GetSkillTagsForUser(int expertID);
        bool TryAddTagToUser(int expertID, int tagID);
        void RemoveTagFromUser(int expertID, int tagID);

        /// <summary>
        /// Returns a list of SkillTag rather than a single tag; icon is optional and defaults to
        /// null.
        /// </summary>
        List<SkillTag> CreateTag(string tagText, string icon = null);
        void SetIcon(int tagId, string icon);
        void DeleteTag(int tagId);

        List<SkillTag> GetQueueRoutingTags(int queueId);
        Dictionary<int, List<SkillTag>> GetAllQueueRoutingTags();
        bool TryAddTagToQueue(int queueId, int tagId);
        /// <summary>
        /// The new sorting order is supplied as a list of SkillTag for the given queue.
        /// </summary>
        void UpdateQueueRoutingTagsSortingOrder(int queueId, List<SkillTag> routingTags);
        void RemoveTagFromQueue(int queueId, int tagId);

        List<DataLayer.DTOs.Dashboard.QueryQueueRoutingTag> QueryPublicQueueRoutingTagsLike(string queryKeywords);
        List<DataLayer.DTOs.Dashboard.QueryQueueSuggestions> QueryPublicQueueSuggestionsLike(string queryKeywords);
    }

    public interface IChatRoomData
    {
        /// <summary>
        /// managerRoom picks which room of the queue is read or posted to, in the same way for both
        /// members here; sinceDate limits the messages returned.
        /// </summary>
        List<ChatRoomMessage> GetChatRoomMessagesSince(int queueID, bool managerRoom, System.DateTime sinceDate);
        void PostChat(int queueId, bool managerRoom, ChatRoomMessage message);
    }

}
