using System;
using System.Xml.Serialization;

namespace Chime.Settings
{
    /// <summary>
    /// Settings of the queue engine (ChimeSettings.Engine).
    /// </summary>
    public class EngineSection
    {
        private string _alertGroupChannelId;

        /// <summary>Schema version of the adaptive cards Chime sends.</summary>
        public string AdaptiveCardVersion { get; set; } = "1.2";

        /// <summary>Teams channel that alert groups are posted to; null for the queue team's primary channel.</summary>
        public string AlertGroupChannelId
        {
            get { return _alertGroupChannelId; }
            set { _alertGroupChannelId = string.IsNullOrEmpty(value) ? null : value; }
        }

        /// <summary>Name of <see cref="AlertGroupChannelId"/>.</summary>
        public string AlertGroupChannelName { get; set; }

        /// <summary>Number of alerts delivered at once; below 1 for the number of processors.</summary>
        public int AlertParallelism { get; set; }

        /// <summary>Whether agents' presence is not polled.</summary>
        public bool DisablePresencePoll { get; set; }

        /// <summary>Whether presence is polled with the application's credentials instead of a user's.</summary>
        public bool UseApplicationPresencePolling { get; set; }

        /// <summary>Interval of the presence poll, in milliseconds.</summary>
        public double PresencePollInterval { get; set; } = 60000;

        /// <summary><see cref="PresencePollInterval"/> in seconds.</summary>
        [XmlIgnore]
        public double PresencePollIntervalSeconds => PresencePollInterval / 1000.0;

        /// <summary>How long an agent's "pick chat" waits for the queue, in seconds.</summary>
        public int PickChatTimeoutSeconds { get; set; } = 30;

        /// <summary>How long the post-chat survey waits for the guest, in minutes.</summary>
        public int PostChatSurveyTimeoutMinutes { get; set; } = 10;

        /// <summary>How long Chime waits for a queue process to start.</summary>
        public TimeSpan QueueStartupLimit { get; set; } = TimeSpan.FromMinutes(3);
    }
}
