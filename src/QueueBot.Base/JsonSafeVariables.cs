/*
 * Wraps another set of system variables so that every string value can be placed between the
 * quotes of a JSON string in a card template. Numbers, booleans, time spans, the schedule, the
 * agent lists, Agent and Custom pass through unchanged. Setters write raw values to the inner
 * object, and getters escape on every read, so the inner object holds unescaped text.
 */
using System;
using System.Collections.Generic;
using DataLayer.DTOs.Report;
using Newtonsoft.Json;
using QueueBot.Interfaces;

namespace QueueBot.Base
{
    /// <summary>
    /// System variables whose text values are escaped for use inside JSON strings (card templates).
    /// </summary>
    public class JsonSafeVariables : ISystemVariables
    {
        /// <summary>
        /// All reads and writes go to this instance; the wrapper keeps no state of its own.
        /// </summary>
        private readonly ISystemVariables _inner;

        public JsonSafeVariables(ISystemVariables inner)
        {
            // A null inner object is rejected at construction, so the members never need a null
            // check on it.
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public int AvailableExpertsCount => _inner.AvailableExpertsCount;

        public string ChatID => Escape(_inner.ChatID);

        public string ConnectedExpert => Escape(_inner.ConnectedExpert);

        public string CurrentDate => Escape(_inner.CurrentDate);

        public string CurrentTime => Escape(_inner.CurrentTime);

        public bool IsConnectedWithAgent => _inner.IsConnectedWithAgent;

        public int NumberOfAgentsConnected => _inner.NumberOfAgentsConnected;

        /// <summary>
        /// The agent objects are returned as they are, so any text they carry is not escaped here.
        /// </summary>
        public List<ISysVarExpert> ConnectedAgents => _inner.ConnectedAgents;

        public List<ISysVarExpert> OtherAgents => _inner.OtherAgents;

        public ISysVarExpert Agent => _inner.Agent;

        public string ExpertDisplayName => Escape(_inner.ExpertDisplayName);

        public string ExpertEmail => Escape(_inner.ExpertEmail);

        public string ExpertFirstName => Escape(_inner.ExpertFirstName);

        public string ExpertLastName => Escape(_inner.ExpertLastName);

        public string ExpertFullName => Escape(_inner.ExpertFullName);

        public int ExpertId => _inner.ExpertId;

        public string QueueName => Escape(_inner.QueueName);

        public int QueueID => _inner.QueueID;

        public bool QueueAvailable => _inner.QueueAvailable;

        public Dictionary<DayOfWeek, DateTimeInterval> Schedule => _inner.Schedule;

        public string RolloverQueueName => Escape(_inner.RolloverQueueName);

        public int SeekerAverageWaitTime => _inner.SeekerAverageWaitTime;

        public TimeSpan SeekerAverageWaitTimeMinutes => _inner.SeekerAverageWaitTimeMinutes;

        public int SeekerAverageWaitTimeLastHour => _inner.SeekerAverageWaitTimeLastHour;

        public TimeSpan SeekerAverageWaitTimeLastHourMinutes => _inner.SeekerAverageWaitTimeLastHourMinutes;

        public string SeekerDisplayName => Escape(_inner.SeekerDisplayName);

        public string SeekerFullName => Escape(_inner.SeekerFullName);

        public string SeekerFirstName => Escape(_inner.SeekerFirstName);

        public string SeekerLastName => Escape(_inner.SeekerLastName);

        public string SeekerUri => Escape(_inner.SeekerUri);

        public string SeekerSamAccount => Escape(_inner.SeekerSamAccount);

        public string SeekerQuestion => Escape(_inner.SeekerQuestion);

        public string SeekerToken => Escape(_inner.SeekerToken);

        public int SeekerTimeWaiting => _inner.SeekerTimeWaiting;

        public TimeSpan SeekerTimeWaitingMinutes => _inner.SeekerTimeWaitingMinutes;

        public int ExpectedWaitTimeSeconds => _inner.ExpectedWaitTimeSeconds;

        public TimeSpan ExpectedWaitTime => _inner.ExpectedWaitTime;

        public int ExpectedWaitTimeSecondsLastHour => _inner.ExpectedWaitTimeSecondsLastHour;

        public TimeSpan ExpectedWaitTimeLastHour => _inner.ExpectedWaitTimeLastHour;

        public int WaitingSeekerCount => _inner.WaitingSeekerCount;

        public int WaitMessageCount => _inner.WaitMessageCount;

        public string TransferFrom => Escape(_inner.TransferFrom);

        public string TransferTo => Escape(_inner.TransferTo);

        public string SeekerEmail => Escape(_inner.SeekerEmail);

        /// <summary>
        /// Custom is returned unchanged; no escaping is applied to it.
        /// </summary>
        public object Custom => _inner.Custom;

        public string ExpertDashboardUrl => Escape(_inner.ExpertDashboardUrl);

        public string QueueDashboardUrl => Escape(_inner.QueueDashboardUrl);

        public string SessionGuid => Escape(_inner.SessionGuid);

        /// <summary>
        /// Escaping applies on top of the URL encoding.
        /// </summary>
        public string SessionGuidUrlEncoded => Escape(_inner.SessionGuidUrlEncoded);

        public string ServerIP => Escape(_inner.ServerIP);

        public string ServerFQDN => Escape(_inner.ServerFQDN);

        public string ExpertCWEUrl => Escape(_inner.ExpertCWEUrl);

        public string SessionToolsWindowUrl => Escape(_inner.SessionToolsWindowUrl);

        public string ReferrerUrl => Escape(_inner.ReferrerUrl);

        public string PrimarySkillTag => Escape(_inner.PrimarySkillTag);

        public string SkillTags => Escape(_inner.SkillTags);

        public string SessionFeedbackUrl => Escape(_inner.SessionFeedbackUrl);

        public int PositionInQueue => _inner.PositionInQueue;

        public int TotalSessionCount => _inner.TotalSessionCount;

        public int ConnectedSessionCount => _inner.ConnectedSessionCount;

        public string TeamsClickToChatLink => Escape(_inner.TeamsClickToChatLink);

        public string SessionState => Escape(_inner.SessionState);

        /// <summary>
        /// Writes pass through unescaped, but reads come back escaped, so a value read here and set
        /// again is escaped twice. For example, set a"b and get a\"b; set that result and the next
        /// read gives a\\\"b.
        /// </summary>
        public string ConferenceUri
        {
            get => Escape(_inner.ConferenceUri);
            set => _inner.ConferenceUri = value;
        }

        public string MessageSender
        {
            get => Escape(_inner.MessageSender);
            set => _inner.MessageSender = value;
        }

        public string BotName
        {
            get => Escape(_inner.BotName);
            set => _inner.BotName = value;
        }

        public string Text
        {
            get => Escape(_inner.Text);
            set => _inner.Text = value;
        }

        public string SelectedOption
        {
            get => Escape(_inner.SelectedOption);
            set => _inner.SelectedOption = value;
        }

        /// <summary>
        /// Serializes the value as a JSON string literal and strips the surrounding quotes. For
        /// example, a"b becomes "a\"b" (6 characters), and Substring(1, 4) gives a\"b. A newline
        /// becomes \n, an empty string stays empty and null stays null.
        /// </summary>
        private static string Escape(string value)
        {
            if (value == null)
            {
                return null;
            }

            var quoted = JsonConvert.ToString(value);
            return quoted.Substring(1, quoted.Length - 2);
        }
    }
}
