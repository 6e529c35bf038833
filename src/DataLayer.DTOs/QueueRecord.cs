/*
 * Flattens a Data.Queue, with its channel, experts, routing tags, bots and Teams settings, into
 * one serializable record. The constructor reads the entity graph and joins in expert names and
 * URIs supplied by the caller. It works out each expert's current disabled state from the
 * disability history and repairs clashing routing tag positions. ToString gives JSON, while
 * PrettyPrint lays out a console view with a settings table and an agents table.
 */
using Chime.Enums;
using Chime.Utils;
using Chime.Utils.ConsoleTables;
using DataLayer.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DataLayer.DTOs
{
    public class QueueRecord
    {
        public QueueRecord () { }

        /// <summary>
        /// experts maps expert IDs to a (name, URI) pair. queue.Channel must be loaded, since its
        /// URI, type, email and password are read.
        /// </summary>
        public QueueRecord(Data.Queue queue, Dictionary<int, Tuple<string, string>> experts)
        {
            this.AlwaysOn = queue.AlwaysOn;
            this.AcceptTimeout = queue.AcceptTimeout;
            this.QueueID = queue.QueueID;
            this.ChannelUri = queue.Channel.URI;
            this.ChannelType = queue.Channel.ChannelTypesID;
            this.Name = queue.Name;
            this.Description = queue.Description;
            // An archived or missing rollover queue is reported as no rollover.
            this.RolloverQueueID = (queue.RolloverQueue == null || queue.RolloverQueue.IsArchived) ? null : queue.RolloverQueueID;
            this.EnableCWE = queue.EnableCWE;
            this.ExpertUrl = queue.ExpertUrl;
            if (queue.License != null)
                this.LicenseKey = queue.License.Key;
            this.SeekerTimeOut = queue.SeekerTimeOut;

            // Groups disability events by expert and keeps only the newest one by Timestamp. The
            // expert counts as disabled when that newest event did not make them available.
            // Example: an older event with BecameAvailable false and a newer one with true gives
            // false.
            Dictionary<int, bool> disabledAgentDict = queue.QueueAgentDisabilities.GroupBy(qad => qad.ExpertID,
                                                                                           (expertId, ds) => new { expertId, becameDisabled = ds.OrderByDescending(d => d.Timestamp).Select(d => !d.BecameAvailable).FirstOrDefault() })
                                                                                  .ToDictionary (k => k.expertId, v => v.becameDisabled);


            // Archived memberships are dropped before mapping.
            List<QueueRecordExpert> queueExperts = queue.QueueExperts
                                                        .Where (e => !e.IsArchived)
                                                        .Select (MakeQueueRecordExpert)
                                                        .ToList ();

            foreach (QueueRecordExpert expert in queueExperts)
            {
                Tuple<string, string> info;
                // Experts missing from the dictionary keep a null Name and Uri.
                if (experts.TryGetValue(expert.ID, out info))
                {
                    expert.Name = info.Item1;
                    expert.Uri = info.Item2;
                }

                // Experts with no disability history keep IsDisabled false.
                if (disabledAgentDict.ContainsKey (expert.ID))
                {
                    expert.IsDisabled = disabledAgentDict[expert.ID];
                }
            }

            this.QueueExperts = queueExperts;


            this.SendChatTranscript = queue.EnableChatTranscripts;
            this.SendChatTranscriptByDefault = queue.SendChatTranscriptsByDefault;
            this.RoutingStrategy = queue.RoutingStrategy;
            // ToDictionary throws ArgumentException when two joins share a SortOrder. The fallback
            // keeps every tag by moving duplicates to the next free position.
            try
            {
                this.RoutingTags = queue.QueueBestMatchJoins.ToDictionary(qbmj => qbmj.SortOrder, qbmj => qbmj.BestMatch.Text);
            }
            catch (ArgumentException)
            {
                this.RoutingTags = FixRoutingTags(queue.QueueBestMatchJoins.Select(qbmj => new KeyValuePair<int, string>(qbmj.SortOrder, qbmj.BestMatch.Text)).ToList());
            }
            this.ShowRoutingTagMenuLyncClient = queue.ShowBestMatchMenu_LyncClient;
            this.ShowRoutingTagMenuWebClient = queue.ShowBestMatchMenu_WebClient;
            this.RoutingTagMenuTimeout = queue.BestMatchMenuTimeout;
            // A null interval is reported as 10.
            this.SeekerNotificationInterval = queue.SeekerNotificationInterval ?? 10;
            this.UseDispatcherEmail = queue.UseQueueEmailAddress;
            this.DispatcherEmail = queue.Channel.ConnectionInfo;
            // The channel stores the password encrypted, as CreateDispatcher writes it, so it goes
            // through TryDecrypt here.
            this.Password = new SimplerAES ().TryDecrypt (queue.Channel.Password, null);
            this.FifoRouting = queue.FifoRouting;
            // RoutingOptions, TeamsAppTabs and AutoDeflectionMode are stored as integers and cast
            // to their enums without range checks.
            this.RoutingOptions = (RoutingOptions) queue.RoutingOptions;
            this.TeamsChannel = new TeamsChannel(queue.QueueTeamChannels);
            // A null service URL is replaced by a fixed default.
            this.DefaultServiceUrl = queue.DefaultServiceUrl ?? "https://smba.trafficmanager.net/amer/";
            this.BotInactivityTimeoutSeconds = queue.BotInactivityTimeoutSeconds;
            this.BotInactivityAction = queue.BotInactivityAction;
            this.Bots = queue.QueueBots.Select(b => new BotInfo(b)).ToList();
            this.Tabs = (TeamsAppTabs)queue.TeamsAppTabs;
            this.AutoDeflectMode = (DeflectionMode)queue.AutoDeflectionMode;
        }



        /// <summary>
        /// Takes keys in list order; a key already in use moves to the next unused higher number.
        /// Example: (1,a), (1,b), (2,c) gives 1 for a. b moves to 2, and c then finds 2 taken and
        /// moves to 3.
        /// </summary>
        private static Dictionary<int, string> FixRoutingTags(List<KeyValuePair<int, string>> tags)
        {
            Dictionary<int, string> fixedTags = new Dictionary<int, string>();

            foreach (KeyValuePair<int, string> tag in tags)
            {
                if (!fixedTags.ContainsKey(tag.Key))
                {
                    fixedTags.Add(tag.Key, tag.Value);
                }
                else
                {
                    int newKey = tag.Key + 1;
                    for (; fixedTags.ContainsKey(newKey); ++newKey) ;
                    fixedTags.Add(newKey, tag.Value);
                }
            }

            return fixedTags;
        }

        /// <summary>
        /// Manager takes precedence over reviewer, and a null ReadOnly counts as false, so
        /// IsManager true with ReadOnly true gives Manager. DisabledAtStart becomes NoChat.
        /// </summary>
        private static QueueRecordExpert MakeQueueRecordExpert (Data.QueueExpert qe)
        {
            var record = new QueueRecordExpert()
            {
                GroupID = qe.GroupID,
                NoChat = qe.DisabledAtStart,
                ID = qe.ExpertID,
                Priority = qe.Priority,
                Role = qe.IsManager ? AgentRole.Manager : (qe.ReadOnly ?? false) ? AgentRole.Reviewer : AgentRole.Agent
            };
            return record;
        }


        public int? AcceptTimeout { get; set; }
        public int QueueID { get; set; }
        public string ChannelUri { get; set; }
        public string Name { get; set; }
        public int? SeekerTimeOut { get; set; }
        public int? RolloverQueueID { get; set; }
        public string Description { get; set; }
        public string LicenseKey { get; set; }
        public bool EnableCWE { get; set; }
        public string ExpertUrl { get; set; }
        public int ChannelType { get; set; }
        public List<QueueRecordExpert> QueueExperts { get; set; }
        public bool SendChatTranscript { get; set; }
        public bool SendChatTranscriptByDefault { get; set; }
        public int RoutingStrategy { get; set; }
        public Dictionary<int, string> RoutingTags { get; set; }
        public bool ShowRoutingTagMenuLyncClient { get; set; }
        public bool ShowRoutingTagMenuWebClient { get; set; }
        public int RoutingTagMenuTimeout { get; set; }
        public int SeekerNotificationInterval { get; set; }
        public bool AlwaysOn { get; set; }
        public bool UseDispatcherEmail { get; set; }
        public string DispatcherEmail { get; set; }
        public string Password { get; set; }
        public bool FifoRouting { get; set; }
        public RoutingOptions RoutingOptions { get; set; }
        public TeamsChannel TeamsChannel { get; set; }
        public List<BotInfo> Bots { get; set; }
        public string DefaultServiceUrl { get; set; }
        public int BotInactivityTimeoutSeconds { get; set; }
        public string BotInactivityAction { get; set; }
        public TeamsAppTabs Tabs { get; set; }
        public DeflectionMode AutoDeflectMode { get; set; }



        /// <summary>
        /// One agent row of the record. Name and Uri come from the caller's dictionary, and
        /// IsDisabled comes from the disability history.
        /// </summary>
        public class QueueRecordExpert
        {
            public string Name { get; set; }
            public string Uri { get; set; }
            public int? GroupID { get; set; }
            public int Priority { get; set; }
            public string GroupName { get; set; }
            public bool IsDisabled { get; set; }
            public int ID { get; set; }
            public bool NoChat { get; set; }
            public AgentRole Role { get; set; }

            public override string ToString ()
            {
                return JsonConvert.SerializeObject (this, Formatting.Indented);
            }

            /// <summary>
            /// Tab-separated column names in the same order as PrettyPrint's fields.
            /// </summary>
            public static string TableHeader ()
            {
                return "ID\tName\tUri\tPriority\tNoChats\tRole";
            }

            public string PrettyPrint ()
            {
                return $"{ID}\t{Name}\t{Uri}\t{Priority}\t{NoChat}\t{Role}";
            }
        }

        public override string ToString ()
        {
            return JsonConvert.SerializeObject (this, Formatting.Indented);
        }

        /// <summary>
        /// TeamsChannel and QueueExperts must be non-null; that holds after the entity constructor
        /// but not after the parameterless one. ChannelType and RoutingStrategy are cast to their
        /// enums so that names print instead of numbers.
        /// </summary>
        public string PrettyPrint ()
        {
            StringBuilder sb = new StringBuilder();

            ConsoleTable table = new ConsoleTable("", "");
            table.AddRow ("Queue ID", QueueID);
            table.AddRow ("Name", Name);
            table.AddRow ("Description", Description);
            table.AddRow ("Dispatcher", $"{ChannelUri} {(ChannelTypes)ChannelType}");
            table.AddRow ("Routing", (RouteMethods)RoutingStrategy);
            table.AddRow ("Teams Channel", TeamsChannel.ChannelName);
            table.AddRow ("Bot Framework URL", DefaultServiceUrl);
            table.AddRow ("Guest Timeout", SeekerTimeOut);
            table.AddRow ("Agent Timeout", AcceptTimeout);
            table.AddRow ("Rollover queue", RolloverQueueID);
            table.AddRow ("Always-On", AlwaysOn);

            sb.AppendLine (table.ToMinimalString ());

            sb.AppendLine ("Agents:");
            table = new ConsoleTable("ID", "Name", "URI", "Priority", "NoChats", "Role");
            // Each agent row carries the same columns as QueueRecordExpert.PrettyPrint, leaving
            // out IsDisabled and GroupID.
            foreach (QueueRecordExpert expert in QueueExperts)
            {
                table.AddRow (expert.ID, expert.Name, expert.Uri, expert.Priority, expert.NoChat, expert.Role);
            }
            sb.AppendLine (table.ToMinimalString ());


            return sb.ToString ();
        }
    }
}
