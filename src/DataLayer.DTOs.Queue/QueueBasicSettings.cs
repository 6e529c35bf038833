/*
 * Moves a queue's basic settings between the Data.Queue entity and an editable, serializable form.
 * The entity constructor reads them; Update writes them back and syncs alias rows through the LINQ
 * to SQL context, leaving the changes pending until the caller submits. Diff compares the edited
 * values with the stored queue and reports which components need a restart. CreateNew builds a
 * new, disabled queue with defaults and copied text resources. The expected order is constructor
 * or deserialization, then Validate, then Diff, and Update last, because Diff reads the entity
 * before Update overwrites it.
 */
using System.Collections.Generic;
using System.Linq;
using Chime.Utils;
using DataLayer.Data;
using log4net;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Queue
{
    public class QueueBasicSettings
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public int queueMode { get; set; }
        public int language { get; set; }
        public int license { get; set; }
        public bool isEnabled { get; set; }
        public bool enableChatTranscript { get; set; }
        public bool sendTranscriptsByDefault { get; set; }
        public int dispatcherID { get; set; }
        public int[] aliases { get; set; }
        public int webClientID { get; set; }
        public bool PulishedPublicly { get; set; }
        public LandingPageClients AvailableClients { get; set; }
        public bool QueueLandingPageTab { get; set; }
        public bool ChatHistoryTab { get; set; }

        public QueueBasicSettings()
        {
            // New settings default to publicly published and available on both client kinds.
            PulishedPublicly = true;
            AvailableClients = LandingPageClients.Both;
        }

        public QueueBasicSettings(Data.Queue queue)
        {
            id = queue.QueueID;
            name = queue.Name;
            description = queue.Description;
            queueMode = queue.QueueModesID;
            language = queue.LanguageID;
            // A missing license is encoded as -1; Update and CreateNew treat any negative value as
            // "no license".
            license = queue.LicenseID ?? -1;
            isEnabled = queue.IsEnabled;
            enableChatTranscript = queue.EnableChatTranscripts;
            sendTranscriptsByDefault = queue.SendChatTranscriptsByDefault;
            dispatcherID = queue.ChannelsID;

            try
            {
                // If reading the join fails, for example when no WebClientJoin row exists, the
                // error is logged and web client 1 is used instead.
                webClientID = queue.WebClientJoin.WebClientID;
            }
            catch (System.Exception ex)
            {
                Log.Error("Error retrieving webclient for queue " + id, ex);
                webClientID = 1;
            }
            
            PulishedPublicly = queue.PublishedPublicly;
            AvailableClients = (LandingPageClients) queue.LandingPageClients;
            // The stored int is a flags mask; each known bit turns on one tab boolean, and other
            // bits are ignored here.
            TeamsAppTabs tabsMask = (TeamsAppTabs)queue.TeamsAppTabs;
            if (tabsMask.HasFlag(TeamsAppTabs.QueueLandingPage))
            {
                QueueLandingPageTab = true;
            }

            if (tabsMask.HasFlag(TeamsAppTabs.GuestLandingPage))
            {
                ChatHistoryTab = true;
            }
        }

        /// <summary>
        /// Overwrites the entity's fields from this object; a null name or description is stored as
        /// an empty string.
        /// </summary>
        public void Update(Data.Queue queue, QMLyncDataContext db)
        {
            queue.Name = name ?? "";
            queue.Description = description ?? "";
            queue.QueueModesID = queueMode;
            queue.LanguageID = language;
            if (license >= 0)
            {
                // Single throws when no license row has that ID, so a stale license ID aborts the
                // update at this point.
                queue.License = db.Licenses.Single(l => l.LicenseID == license);
            }
            else
            {
                queue.License = null;
            }
            queue.IsEnabled = isEnabled;
            queue.EnableChatTranscripts = enableChatTranscript;
            queue.SendChatTranscriptsByDefault = sendTranscriptsByDefault;
            queue.PublishedPublicly = PulishedPublicly;

            // A dispatcher ID of zero or below leaves the queue's current channel unchanged.
            if (dispatcherID > 0)
            {
                queue.ChannelsID = dispatcherID;
            }

            // Updates the existing join row, or attaches a new one keyed by this queue's ID.
            if (queue.WebClientJoin != null)
                queue.WebClientJoin.WebClientID = webClientID;
            else
                queue.WebClientJoin = new WebClientJoin { QueueID = queue.QueueID, WebClientID = webClientID };

            queue.LandingPageClients = (int)AvailableClients;
            // The mask is rebuilt from None, so only the two tab bits survive, and any other bits
            // stored on the queue are cleared.
            TeamsAppTabs tabsMask = TeamsAppTabs.None;
            if (QueueLandingPageTab)
            {
                tabsMask |= TeamsAppTabs.QueueLandingPage;
            }

            if (ChatHistoryTab)
            {
                tabsMask |= TeamsAppTabs.GuestLandingPage;
            }
            queue.TeamsAppTabs = (int)tabsMask;
            UpdateAliases(db);
        }

        /// <summary>
        /// Reconciles AliasDispatcher rows for queue id with the aliases array. A null array leaves
        /// the stored aliases untouched. Example: aliases [3,3,5] with stored [5,7] dedupes to
        /// [3,5], deletes 7 and inserts 3.
        /// </summary>
        private void UpdateAliases(QMLyncDataContext db)
        {
            if (aliases == null)
            {
                Log.Warn("No aliases for queue " + name);
                return;
            }

            aliases = aliases.Distinct().ToArray();
            // The list is loaded once before any deletes or inserts, so both loops compare against
            // the rows as they were before this call.
            var aliasesInDatabase = db.AliasDispatchers.Where(ad => ad.QueueID == id).ToList();
           
            foreach (var inDb in aliasesInDatabase)
            {
                if (!aliases.Contains(inDb.DispatcherID))
                {
                    db.AliasDispatchers.DeleteOnSubmit(inDb);
                }
            }

            foreach (var alias in aliases)
            {
                if (aliasesInDatabase.All(ad => ad.DispatcherID != alias))
                {
                    db.AliasDispatchers.InsertOnSubmit(new AliasDispatcher
                    {
                        DispatcherID = alias,
                        QueueID = id
                    });
                }
            }
        }

        /// <summary>
        /// Returns a flags value that is Queue when the enabled state or dispatcher changed, with
        /// license effects added when the license ID differs.
        /// </summary>
        public ComponentRequiresRestart Diff(Data.Queue queue)
        {
            ComponentRequiresRestart needsRestart = ComponentRequiresRestart.None;

            // Is queue restart required?
            if (queue.IsEnabled != isEnabled || queue.ChannelsID != dispatcherID)
            {
                needsRestart |= ComponentRequiresRestart.Queue;
            }

            // Has license changed?
            if (queue.LicenseID == license)
            {
                return needsRestart;
            }

            var oldLicense = LicenseKey.Parse(queue.License?.Key);
            var newLicense = LicenseKey.Parse(GetLicense(license));


            needsRestart |= CheckLicenses(oldLicense, newLicense);

            return needsRestart;
        }

        /// <summary>
        /// A static delegate that the whole class shares. It is bound to QueueData.Instance when
        /// the type initializes, and it is internal so the lookup can be replaced.
        /// </summary>
        internal static System.Func<int, string> GetLicense = QueueData.Instance.LicenceKeyByLID;

        /// <summary>
        /// Compares two parsed license keys. If either is missing, the result is Queue. Fewer
        /// provisioned experts, or a new expiry date before today's UTC date, also gives Queue. A
        /// change in alerting adds AlertManager. Example: going from 10 experts to 5 with alerting
        /// turned on gives Queue | AlertManager.
        /// </summary>
        public static ComponentRequiresRestart CheckLicenses(LicenseKey oldLicense, LicenseKey newLicense)
        {
            ComponentRequiresRestart needsRestart = ComponentRequiresRestart.None;


            if (oldLicense == null || newLicense == null)
            {
                return ComponentRequiresRestart.Queue;
            }
            // Have any of the values we want to restart the queue changed
            if (oldLicense.NumberExpertsProvisioned > newLicense.NumberExpertsProvisioned
                || newLicense.ExpirationDate.Date < System.DateTime.UtcNow.Date)
            {
                needsRestart |= ComponentRequiresRestart.Queue;
            }

            if (oldLicense.AlertingEnabled != newLicense.AlertingEnabled)
            {
                needsRestart |= ComponentRequiresRestart.AlertManager;
            }

            return needsRestart;
        }

        /// <summary>
        /// Creates the entity but does not insert it into any context; the caller must do that.
        /// </summary>
        public Data.Queue CreateNew(Channel dispatcher, Organization org, QueueTextResource tr, int creatorId)
        {
            Data.Queue queue = new Data.Queue
            {
                Name = name,
                Description = description,
                QueueModesID = queueMode,
                LanguageID = language,
                IsEnabled = false, // set to false when we create it
                LicenseID = license >= 0 ? license : (int?) null,
                Channel = dispatcher,
                AllowAgentDisable = false,
                NotificationID = 1,
                Organization = org,
                CreatorID = creatorId,
                IsArchived = false,
                AcceptTimeout = 30,
                SeekerTimeOut = 300,
                SeekerNotificationInterval = 30,
                ExpertUrl = "{ServerFQDN}/Chime/Session/SessionTools?sessionGuid={SessionGuid}",
                RoutingStrategy = (int) QueueRoutingStrategies.Most_Idle,
                EnableCWE = true,
                LandingPageClients = string.IsNullOrEmpty(dispatcher.Domain) ? (int) LandingPageClients.Web : (int) LandingPageClients.Both,
                PublishedPublicly = true,
                AlwaysOn = true,
                MaxExpiredAlertMinutes = 1440,
                FailedAlertRetrySeconds = 60,
                BotInactivityTimeoutSeconds = 120
            };

            // Copies each text resource from the template as a new value row, carrying over its
            // text, content type and type.
            queue.QueueTextResourceValues.AddRange(
                tr.TextResources.Values.Select(v => new QueueTextResourceValue
                {
                    Text = v.Text,
                    ContentType = v.ContentType,
                    ResourceType = (int) v.Type
                }));
            return queue;
        }


        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        /// <summary>
        /// Checks only that the name is set; other fields are not checked here.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new System.ArgumentException("Queue name cannot be blank", nameof(name));
            }
        }
    }
}
