/*
 * Turns a queue entity and the rows hanging off it (license, channel, experts, schedule, targets,
 * virtual agents, text resources) into flat objects that Newtonsoft.Json serializes, and each
 * class's ToString does exactly that as indented JSON. The QueueSettings constructor drives the
 * path: it reads routing and license data, builds the public chat URL from hub settings, then
 * hands sub-parts of the entity to the smaller classes' constructors. QueueTargetValues,
 * QueueVirtualAgents and QueueTextResource also have Update methods that copy edited values back
 * onto the entity, and parameterless constructors that leave them empty.
 */
using Chime.Enums;
using Chime.Settings;
using Chime.Utils;
using DataLayer.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DataLayer.DTOs.Queue
{
    using DataLayer.Data;
    public class QueueSettings
    {
        /// <summary>
        /// The queue, its Channel and its collections are dereferenced without null checks, so all
        /// must be loaded; License, WebClientJoin and QueueSchedule may be null.
        /// </summary>
        public QueueSettings(DataLayer.Data.Queue queue)
        {
            // Only RouteMethod and RouteByPriority from this result are used, assigned further
            // down.
            var routingParameters = RoutingUtils.ExtractRoutingParameters(queue.RoutingStrategy);

            // With no license row the key is null; whatever Parse returns for it, a null result
            // keeps the defaults below.
            string key = queue.License?.Key;
            var license = LicenseKey.Parse(key);

            // Defaults for an unparsed or missing license are unlimited experts (int.MaxValue) and
            // not expired, while ExpirationDate stays null and ExpiresSoon false.
            int numExperts = int.MaxValue;
            bool expired = false;
            if (license != null)
            {
                numExperts = license.NumberExpertsProvisioned;
                // Expiry is compared to the current UTC time, so a license is expired as soon as
                // that instant passes.
                expired = license.ExpirationDate < DateTime.UtcNow;

                // The month name comes from the current culture because no format provider is
                // passed.
                ExpirationDate = license.ExpirationDate.ToString("MMMM dd yyyy");
                // True when expiry falls before one month from today's local date: an expiry three
                // weeks away gives true, five weeks away gives false, and an already expired
                // license also gives true.
                ExpiresSoon = DateTime.Now.Date.AddMonths(1) > license.ExpirationDate;

            }

            var serverUrl = ChimeSettings.ChimeHub.ChimeHubUrl;
            if (serverUrl == null)
            {
                serverUrl = string.Empty;
            }

            var routeEndpoint = ChimeSettings.ChimeHub.EngineID ?? string.Empty;
            // Empty parts are dropped before joining, so a hub URL U (trailing slash removed),
            // engine E and queue 7 give U/chat/E/7, an empty engine gives U/chat/7 and an empty
            // hub URL gives chat/E/7; the ID is formatted with the invariant culture.
            var webUrl = string.Join("/", new[] { serverUrl.TrimEnd('/'), "chat", routeEndpoint, queue.QueueID.ToString(CultureInfo.InvariantCulture) }.Where(s => s.Length > 0));

            this.id = queue.QueueID;
            this.webUrl = webUrl;
            this.name = queue.Name;
            this.description = queue.Description;
            this.queueMode = queue.QueueModesID;
            this.language = queue.LanguageID;
            this.isEnabled = queue.IsEnabled;
            this.enableChatTranscript = queue.EnableChatTranscripts;
            this.sendChatTranscriptByDefault = queue.SendChatTranscriptsByDefault;
            // A queue with no license gets -1 here rather than null.
            this.license = queue.LicenseID == null ? -1 : (int)queue.LicenseID;
            // An unparsable key is passed on raw, possibly null; a parsed one is shown in its
            // pretty-printed form.
            this.licenseKey = license == null ? key : license.PrettyPrint();
            this.licenceExpired = expired;
            this.numLicensedExperts = numExperts;
            // Queues with no web client join row report client 1.
            this.webClientID = queue.WebClientJoin?.WebClientID ?? 1;
            this.dispatcher = new QueueSettingsDispatcher(queue.Channel);
            // Archived expert links are left out, so only active experts reach the client.
            this.experts = queue.QueueExperts.Where(qe => !qe.IsArchived).Select(qe => new QueueSettingsExpert(qe)).ToArray();
            // Groups are always sent as an empty array; QueueSettingsGroup is not built from the
            // queue here.
            this.groups = new QueueSettingsGroup[] { };
            this.textResources = new QueueTextResource(queue.QueueID, queue.QueueTextResourceValues.ToList());
            this.schedule = new QueueSettingsSchedule(queue.QueueSchedule);
            this.rolloverQueueId = queue.RolloverQueueID; // possibly null
            // Unlike the two timeouts below, a null seeker timeout becomes 0 because the property
            // is not nullable.
            this.seekerTimeoutSeconds = queue.SeekerTimeOut.GetValueOrDefault(); // possibly null
            this.acceptTimeoutSeconds = queue.AcceptTimeout; // possibly null
            this.seekerUpdateInterval = queue.SeekerNotificationInterval; // possibly null
            this.routeMethod = routingParameters.RouteMethod;
            this.routeByPriority = routingParameters.RouteByPriority;
            this.cwe = new ContextWindowSettings(queue);
            this.target = new QueueTargetValues(queue);
            // Only tags whose QueueID matches this queue are kept, even though they come from the
            // queue's own collection.
            this.sessionTags = queue.SessionTags.Where(q => q.QueueID == queue.QueueID).Select(t => new DataLayer.DTOs.Admin.SessionTag(t)).ToArray();
            this.virtualAgents = new QueueVirtualAgents(queue);
            this.QueueEmail = queue.QueueEmail;
            this.AlwaysOn = queue.AlwaysOn;
            this.UseDispatcherEmail = queue.UseQueueEmailAddress;
            // The dispatcher address is the channel's ConnectionInfo, sent alongside
            // UseDispatcherEmail.
            this.DispatcherEmail = queue.Channel.ConnectionInfo;
            this.PublishedPublicly = queue.PublishedPublicly;
            this.SendEmailOnTimeout = queue.SendEmailOnTimeout;
            // Null email-on-timeout texts become empty strings so the client never receives null
            // for them.
            this.SendEmailOnTimeoutRecipients = queue.SendEmailOnTimeoutRecipients ?? string.Empty;
            this.SendEmailOnTimeoutSubject = queue.SendEmailOnTimeoutSubject ?? string.Empty;
            this.SendEmailOnTimeoutBody = queue.SendEmailOnTimeoutBody ?? string.Empty;
            // The stored integer is cast straight to the enum with no check that it names defined
            // values.
            this.AvailableClients = (LandingPageClients)queue.LandingPageClients;
        }
        public bool PublishedPublicly { get; set; }
        public int id { get; set; }
        public string webUrl { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public int queueMode { get; set; }
        public int language { get; set; }
        public bool isEnabled { get; set; }
        public bool enableChatTranscript { get; set; }
        public bool sendChatTranscriptByDefault { get; set; }
        public int license { get; set; }
        public string licenseKey { get; set; }
        public int numLicensedExperts { get; set; }

        public QueueSettingsDispatcher dispatcher { get; set; }
        public QueueSettingsExpert[] experts { get; set; }
        public QueueSettingsGroup[] groups { get; set; }
        public QueueTextResource textResources { get; set; }
        public QueueSettingsSchedule schedule { get; set; }
        public int? rolloverQueueId { get; set; }
        public int seekerTimeoutSeconds { get; set; }
        public int? acceptTimeoutSeconds { get; set; }
        public int? seekerUpdateInterval { get; set; }
        public ContextWindowSettings cwe { get; set; }
        public QueueTargetValues target { get; set; }
        public DataLayer.DTOs.Admin.SessionTag[] sessionTags { get; set; }
        public int routeMethod { get; set; }
        public bool routeByPriority { get; set; }
        public bool licenceExpired { get; set; }
        public string ExpirationDate { get; set; }
        public bool ExpiresSoon { get; set; }
        public int webClientID { get; set; }
        public QueueVirtualAgents virtualAgents { get; set; }
        public string QueueEmail { get; set; }
        public bool AlwaysOn { get; set; }
        public bool UseDispatcherEmail { get; set; }
        public string DispatcherEmail { get; set; }
        public bool SendEmailOnTimeout { get; set; }
        public string SendEmailOnTimeoutRecipients { get; set; }
        public string SendEmailOnTimeoutSubject { get; set; }
        public string SendEmailOnTimeoutBody { get; set; }
        public LandingPageClients AvailableClients { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class QueueSettingsDispatcher
    {
        /// <summary>
        /// The channel's URI is used as the name, and a null description becomes an empty string.
        /// </summary>
        public QueueSettingsDispatcher(Channel channel)
        {
            id = channel.ChannelID;
            name = channel.URI;
            description = channel.Description ?? string.Empty;
            type = channel.DispatcherTypeID;
            platform = channel.ChannelTypesID;
            IsArchived = channel.IsArchived;
        }

        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public int type { get; set; }
        public int platform { get; set; }
        public bool IsArchived { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class QueueSettingsExpert
    {
        /// <summary>
        /// qe.Expert must be loaded, because names, URI, GUID and skill tags are all read from it.
        /// </summary>
        public QueueSettingsExpert(QueueExpert qe)
        {
            id = qe.ExpertID;
            firstName = qe.Expert.FirstName;
            lastName = qe.Expert.LastName;
            priority = qe.Priority;
            disabledAtStart = qe.DisabledAtStart;
            isManager = qe.IsManager;
            readOnly = qe.ReadOnly;
            uri = qe.Expert.URI;
            // Manager outranks read-only, and a null ReadOnly counts as false, so a non-manager
            // with ReadOnly null or false is an Agent.
            role = qe.IsManager ? QueueExpertRole.Manager : qe.ReadOnly.GetValueOrDefault() ? QueueExpertRole.Reviewer : QueueExpertRole.Agent;
            // Distinct relies on SkillTag's own equality to drop repeated tags.
            tags = qe.Expert.BestMatchJoins.Select(bm => new SkillTag(bm.BestMatch)).Distinct().ToList();
            this.Guid = qe.Expert.GUID;
        }
        /// <summary>
        /// Leaves every member at its default, including a null tags list; IsPartOfTeam is never
        /// set by either constructor.
        /// </summary>
        public QueueSettingsExpert()
        {
        }

        public int id { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public int priority { get; set; }
        public bool disabledAtStart { get; set; }
        /// <summary>
        /// Read-only alias that always equals disabledAtStart.
        /// </summary>
        public bool NoChats => this.disabledAtStart;
        public bool isManager { get; set; }
        public bool? readOnly { get; set; }
        public string uri { get; set; }
        public QueueExpertRole role { get; set; }
        public List<SkillTag> tags { get; set; }
        public Guid Guid { get; set; }
        public bool IsPartOfTeam { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class QueueSettingsGroup
    {
        /// <summary>
        /// Copies only the group's ID, name and priority.
        /// </summary>
        public QueueSettingsGroup(QueueGroup g)
        {
            id = g.GroupID;
            name = g.GroupName;
            priority = g.Priority;
        }

        public int id { get; set; }
        public string name { get; set; }
        public int priority { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class QueueSettingsSchedule
    {
        /// <summary>
        /// A missing schedule gives id -1 and Availability mode, with every day's on and off times
        /// left null.
        /// </summary>
        public QueueSettingsSchedule(QueueSchedule schedule)
        {
            if (schedule != null)
            {
                this.id = schedule.QueueScheduleID;
                this.mode = schedule.ScheduleMode;

                this.mondayOn = schedule.MondayOn;
                this.mondayOff = schedule.MondayOff;

                this.tuesdayOn = schedule.TuedayOn;
                this.tuesdayOff = schedule.TuesdayOff;

                this.wednesdayOn = schedule.WednesdayOn;
                this.wednesdayOff = schedule.WednesdayOff;

                this.thursdayOn = schedule.ThursdayOn;
                this.thursdayOff = schedule.ThursdayOff;

                this.fridayOn = schedule.FridayOn;
                this.fridayOff = schedule.FridayOff;

                this.saturdayOn = schedule.SaturdayOn;
                this.saturdayOff = schedule.SaturdayOff;

                this.sundayOn = schedule.SundayOn;
                this.sundayOff = schedule.SundayOff;
            }
            else
            {
                this.id = -1;
                this.mode = ScheduleModes.Availability;
            }
        }

        public int id { get; set; }
        public int mode { get; set; }

        public DateTime? mondayOn { get; set; }
        public DateTime? mondayOff { get; set; }

        public DateTime? tuesdayOn { get; set; }
        public DateTime? tuesdayOff { get; set; }

        public DateTime? wednesdayOn { get; set; }
        public DateTime? wednesdayOff { get; set; }

        public DateTime? thursdayOn { get; set; }
        public DateTime? thursdayOff { get; set; }

        public DateTime? fridayOn { get; set; }
        public DateTime? fridayOff { get; set; }

        public DateTime? saturdayOn { get; set; }
        public DateTime? saturdayOff { get; set; }

        public DateTime? sundayOn { get; set; }
        public DateTime? sundayOff { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    /// <summary>
    /// Plain pair of queue ID and availability flag with no constructor logic.
    /// </summary>
    public class QueueStatusInfo
    {
        public bool available { get; set; }
        public int queueID { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class QueueTargetValues
    {
        public QueueTargetValues(DataLayer.Data.Queue queue)
        {
            // All three targets are nullable, and null means no target is set.
            asa = queue.TargetASA;
            concurrency = queue.TargetConcurrent;
            duration = queue.TargetChatDuration;
        }
        public QueueTargetValues()
        {
        }
        public int? asa { get; set; }
        public int? concurrency { get; set; }
        public int? duration { get; set; }

        /// <summary>
        /// Writes all three values back, so a null here clears the target on the entity.
        /// </summary>
        public void Update(DataLayer.Data.Queue queue)
        {
            queue.TargetASA = asa;
            queue.TargetConcurrent = concurrency;
            queue.TargetChatDuration = duration;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class QueueVirtualAgents
    {
        public QueueVirtualAgents(DataLayer.Data.Queue queue)
        {
            preConversation = queue.PreVAID;
            conversational = queue.ConvVAID;
            postConversational = queue.PostVAID;
            agentConnected = queue.AgentConnectedVAID;
            // Bots are copied into BotInfo objects first, and the secret is cleared on those
            // copies only.
            Bots = queue.QueueBots.Select(b => new BotInfo(b)).ToList();
            // Do not transmit secret
            foreach (var b in Bots)
            {
                // Blanking the secret keeps it out of serialized output.
                b.BotSecret = string.Empty;
            }
            BotInactivityTimeout = queue.BotInactivityTimeoutSeconds;
            // When the queue has no inactivity action stored, "/agent" is reported.
            BotInactivityAction = queue.BotInactivityAction ?? @"/agent";
        }
        public QueueVirtualAgents()
        {
        }
        public int? preConversation { get; set; }
        public int? conversational { get; set; }
        public int? postConversational { get; set; }
        public int? agentConnected { get; set; }

        /// <summary>
        /// A new dictionary is built on every read, so changing it does not change the four
        /// properties.
        /// </summary>
        public Dictionary<VirtualAgentType, int?> Map
        {
            get
            {
                return new Dictionary<VirtualAgentType, int?>
                {
                    [VirtualAgentType.PreConversation] = preConversation,
                    [VirtualAgentType.Conversational] = conversational,
                    [VirtualAgentType.PostConversation] = postConversational,
                    [VirtualAgentType.AgentConnected] = agentConnected,
                };
            }
        }

        public List<BotInfo> Bots { get; set; }

        public int BotInactivityTimeout { get; set; }
        public string BotInactivityAction { get; set; }

        /// <summary>
        /// Bots are not written back, so the blanked secrets never reach the entity.
        /// </summary>
        public void Update(DataLayer.Data.Queue queue)
        {
            queue.PreVAID = preConversation;
            queue.ConvVAID = conversational;
            queue.PostVAID = postConversational;
            queue.AgentConnectedVAID = agentConnected;
            queue.BotInactivityTimeoutSeconds = BotInactivityTimeout;
            queue.BotInactivityAction = BotInactivityAction;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class QueueGridTemp
    {
        /// <summary>
        /// Expert, Channel and QueueMode must be loaded; License may be null, which leaves
        /// LicenseKey null.
        /// </summary>
        public QueueGridTemp(DataLayer.Data.Queue q)
        {
            QueueID = q.QueueID;
            IsEnabled = q.IsEnabled;
            PublishedPublicly = q.PublishedPublicly;
            Name = q.Name;
            Description = q.Description;
            Creator = q.Expert.FirstName + " " + q.Expert.LastName;
            Uri = q.Channel.URI;
            LicenseKey = q.License?.Key;
            QueueModeName = q.QueueMode.Name;
            // Counts distinct expert IDs among active links, so an expert linked twice counts
            // once.
            ExpertCount = q.QueueExperts
                .Where(e => !e.IsArchived)
                .Select(e => e.ExpertID)
                .Distinct()
                .Count();
            // Counts link rows, not distinct experts, so two active manager rows for one expert
            // count as two.
            ManagerCount = q.QueueExperts
                .Where(e => e.IsManager && !e.IsArchived)
                .Count();
        }
        public int QueueID { get; set; }
        public bool IsEnabled { get; set; }
        public bool PublishedPublicly { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Creator { get; set; }
        public string Uri { get; set; }
        public string LicenseKey { get; set; }
        public string QueueModeName { get; set; }
        public int ExpertCount { get; set; }
        public int ManagerCount { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }

    public class QueueTextResource
    {
        public int QueueId { get; set; }

        /// <summary>
        /// Hidden from JSON; clients see the same data through Resources, keyed by enum name.
        /// </summary>
        [JsonIgnore]
        public Dictionary<TextResourceTypes, TextResourceValue> TextResources { get; set; }

        public Dictionary<string, TextResourceValue> Resources
        {
            get
            {
                // Keys become enum names, for example the value of TextResourceTypes written as
                // its identifier.
                return TextResources.ToDictionary(k => k.Key.ToString(), v => v.Value);
            }
            set
            {
                // Keys that do not parse as TextResourceTypes are dropped silently; Enum.TryParse
                // also accepts numeric strings, so a key such as "3" is kept.
                TextResources = value.Where(v => Enum.TryParse<TextResourceTypes>(v.Key, out var _))
                                     .ToDictionary(k => (TextResourceTypes)Enum.Parse(typeof(TextResourceTypes), k.Key), v => v.Value);
            }
        }

        /// <summary>
        /// Builds a new instance on each read in which every resource's text is its own type name,
        /// which makes it easy to see which slot is which.
        /// </summary>
        public static QueueTextResource Default
        {
            get
            {
                QueueTextResource qtr = new QueueTextResource();
                foreach (var item in qtr.TextResources)
                {
                    item.Value.Text = item.Key.ToString();
                }

                return qtr;
            }
        }

        /// <summary>
        /// Starts with one empty plain-text entry for every enum value, so indexing by any defined
        /// type never misses.
        /// </summary>
        public QueueTextResource()
        {
            TextResources = Enum.GetValues(typeof(TextResourceTypes)).Cast<TextResourceTypes>()
                                .ToDictionary(type => type, type => TextResourceValue.PlainText(type, string.Empty));
        }

        /// <summary>
        /// Starts from the full default set, then overlays stored rows; rows whose ResourceType is
        /// not a defined enum value are skipped, and a later row of the same type replaces an
        /// earlier one.
        /// </summary>
        public QueueTextResource(int queueId, List<QueueTextResourceValue> trs) : this()
        {
            this.QueueId = queueId;
            foreach (var tr in trs)
            {
                if (Enum.IsDefined(typeof(TextResourceTypes), tr.ResourceType))
                {
                    var type = (TextResourceTypes)tr.ResourceType;
                    this.TextResources[type] = new TextResourceValue()
                    {
                        ContentType = tr.ContentType,
                        Id = tr.Id,
                        Text = tr.Text,
                        Type = type
                    };
                }
            }
        }

        /// <summary>
        /// Upserts by ResourceType: a matching row gets its Text and ContentType overwritten,
        /// otherwise a new row is added with the given queueId rather than the QueueId property.
        /// </summary>
        public void Update(int queueId, System.Data.Linq.EntitySet<QueueTextResourceValue> tResource)
        {
            foreach (var resource in TextResources)
            {
                // If the set already holds several rows of one type, only the first is updated.
                var existingResource = tResource.FirstOrDefault(v => v.ResourceType == (int)resource.Key);
                if (existingResource != null)
                {
                    existingResource.Text = resource.Value.Text;
                    existingResource.ContentType = resource.Value.ContentType;
                }
                else
                {
                    // Rows in the set with no matching dictionary entry are left untouched; this
                    // method never deletes.
                    tResource.Add(new QueueTextResourceValue()
                    {
                        Text = resource.Value.Text,
                        ContentType = resource.Value.ContentType,
                        ResourceType = (int)resource.Key,
                        QueueId = queueId
                    });
                }
            }
        }
    }
}
