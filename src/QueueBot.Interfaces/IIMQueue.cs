using DataLayer.DTOs;
using DataLayer.DTOs.Dashboard;
using DataLayer.DTOs.Report;
using Chime.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Chime.Utils;

namespace QueueBot.Interfaces
{
    public interface IIMQueue //maps to TS IQueue
    {
        QueueInfo Info { get; }
        int ID { get; }
        string QueueName { get; }
        string Description { get; set; }
        bool SendChatTranscriptToSeeker { get; set; }
        bool SendChatTranscriptsByDefault { get; set; }
        bool Online { get; }
        /// <summary>
        /// Online has no setter here, so through this interface changes go via SetOnline, which
        /// always needs a reason.
        /// </summary>
        void SetOnline(bool value, QueueAvailabilityChangeReason reason);
        bool IsLicensed { get; }
        int SeekerNotificationInterval { get; set; }
        string QueueUri { get; }
        string ExpertUrl { get; set; }
        RoutingTagMenuSettings RoutingTagMenuSettings { get; set; }
        /// <summary>
        /// Queue that end users will be rolled over to when this queue goes offline
        /// </summary>
        QueueStatus RolloverQueue { get; }
        /// <summary>
        /// ID of the queue to rollover to
        /// </summary>
        int? RolloverQueueID { get; set; }
        DateTime StartTime { get; }              
        IQueueListener QueueListener { get; }
        IExpertList ExpertList { get; }
        IExtensionManager ExtensionManager { get; }
        IQueueTextResourceTemplater QueueTextResourceTemplater { get; }
        ISessionList SessionList { get; }
        IQueueScheduler Scheduler { get; }
        IAlertManager AlertManager { get; }
        /// <summary>
        /// Get the SMTPHelper, this is the toolkit for sending email
        /// </summary>
        ISmtpHelper SmtpHelper { get; }   
        /// <summary>
        /// Router exposes its own RoutingSettings; Routing below is a separate QueueRoutingSettings
        /// member of the queue.
        /// </summary>
        IExpertRouter Router { get; }
        QueueRoutingSettings Routing { get; }

        /// <summary>
        /// Bots has a public setter, so the whole list can be replaced; UpdateBots is a separate
        /// call.
        /// </summary>
        List<DataLayer.DTOs.BotInfo> Bots { get; set; }

        /// <summary>
        /// Value is in seconds; BotInactivityAction alongside it is a free string.
        /// </summary>
        int BotInactivityTimeoutSeconds { get; set; }

        string BotInactivityAction { get; set; }

        event EventHandler<ExpertConcurrentSeekerChangedEventArgs> ExpertConcurrentSeekersChanged;
        event EventHandler<QueueStateChangedEventArgs> QueueOnlineStateChanged;
        event EventHandler<ExpertChatsTodayChangedEventArgs> ExpertChatsPerDayChanged;
        event EventHandler<NewContextWindowTabsArgs> NewContextWindowTabsProvided;
        event EventHandler<NewSeekerQuestionArgs> NewSeekerQuestionProvided;
        event EventHandler<FatalQueueErrorEventArgs> FatalQueueError;

        /// <summary>
        /// Custom tabs and new questions are keyed by the session guid string, not the numeric
        /// session ID.
        /// </summary>
        void OnNewContextWindowTabsProvided(string sessionGuid, List<ContextWindowTab> customTabs);
        void OnNewSeekerQuestionProvided(string sessionGuid, string newQuestion);
        void OnExpertConcurrentSeekersChanged(ExpertConcurrentSeekerChangedEventArgs e);
        /// <summary>
        /// Takes the expert id and new count directly rather than an event args object.
        /// </summary>
        void OnChatsPerDayChanged(int id, int chatsToday);
        bool HealthMonitor_Routing();
        /// <summary>
        /// tell the queue to initialize and then go online
        /// </summary>
        Task Start();
        /// <summary>
        /// tell the queue to go offline and then dispose
        /// </summary>
        Task Stop();
        void InitializeSmtpHelper();
        /// <summary>
        /// Reload the queue's schedule so that EndTime is recalculated based on configured settings and current date
        /// </summary>
        Task ReloadSchedule();
        void UpdateTextResource();
        /// <summary>
        /// IsLicensed has no setter; licensing changes go through SetLicense with a license ID.
        /// </summary>
        void SetLicense(int licenseID);
        void UpdateExpertList();
        void UpdateRoutingStrategy(RouteMethods routingStrategy);

        /// <summary>
        /// Parameter is named sessionId but is a string, matching the guid used by
        /// OnNewContextWindowTabsProvided.
        /// </summary>
        List<ContextWindowTab> GetCustomTabsForSession(string sessionId);

        /// <summary>
        /// Invoked whenever the state of a queue experiences a change.
        /// </summary>
        event EventHandler<AliasStateEventArgs> AliasStateChanged;

        void UpdateBots();

        void UpdateQueueAvailability();
    }
}
