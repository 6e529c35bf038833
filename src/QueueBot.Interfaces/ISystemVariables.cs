using System;
using System.Collections.Generic;
using System.ComponentModel;
using DataLayer.DTOs.Report;

namespace QueueBot.Interfaces
{
    /// <summary>
    /// Class contains values that can be substituted into messages
    /// that the chat bot sends in this conversation.
    /// Every system variable has a name and a value
    /// Name should be used within branding messages to refer to the value
    /// </summary>
    public interface ISystemVariables
    {
        /// <summary>
        /// Agents in queue.
        /// </summary>
        [Description("Count of available agents in the queue")]
        [Category(SystemVariableCategories.QueueStats)]
        int AvailableExpertsCount { get; }


        /// <summary>
        /// Chat Session ID
        /// </summary>
        [Description("Unique ID of a chat session")]
        [Category(SystemVariableCategories.Session)]
        string ChatID { get;  }

        /// <summary>
        /// Agent connected.
        /// </summary>
        [Description("URI of the agent connected to the guest")]
        [Category(SystemVariableCategories.Session)]
        string ConnectedExpert { get; }



        /// <summary>
        /// Current date
        /// </summary>
        [Description("Current date")]
        [Category(SystemVariableCategories.System)]
        string CurrentDate { get; }

        /// <summary>
        /// Current time
        /// </summary>
        [Description("Current time")]
        [Category(SystemVariableCategories.System)]
        string CurrentTime { get;  }

        /// <summary>
        /// Are any agents connected?
        /// </summary>
        [Description("Is the chat connected to an agent?")]
        [Category(SystemVariableCategories.Session)]
        bool IsConnectedWithAgent { get; }

        /// <summary>
        /// How many agents are connected
        /// </summary>
        [Description("Number of agents connected to the chat")]
        [Category(SystemVariableCategories.Session)]
        int NumberOfAgentsConnected { get; }

        /// <summary>
        /// List of connected agents
        /// </summary>
        [Description("List of agents that are connected to the chat")]
        [Category(SystemVariableCategories.Session)]
        List<ISysVarExpert> ConnectedAgents { get; }

        /// <summary>
        /// Other agents connected
        /// </summary>
        [Description("Other agents that are connected to the chat")]
        [Category(SystemVariableCategories.Session)]
        List<ISysVarExpert> OtherAgents { get; }

        /// <summary>
        /// First agent
        /// </summary>
        [Description("Agent that is connected to the chat")]
        [Category(SystemVariableCategories.Session)]
        ISysVarExpert Agent { get; }

        /// <summary>
        /// Agent name
        /// </summary>
        [Description("Display name of the agent connected to the guest")]
        [Category(SystemVariableCategories.Session)]
        string ExpertDisplayName { get; }

        /// <summary>
        /// Agent email.
        /// </summary>
        [Description("Email address of the agent connected with the guest")]
        [Category(SystemVariableCategories.Session)]
        string ExpertEmail { get;  }

        /// <summary>
        /// Agent first name.
        /// </summary>
        [Description("First name of the agent")]
        [Category(SystemVariableCategories.Session)]
        string ExpertFirstName { get;  }

        /// <summary>
        /// Agent last name.
        /// </summary>
        [Description("Last name of the agent")]
        [Category(SystemVariableCategories.Session)]
        string ExpertLastName { get;  }

        /// <summary>
        /// Agent full name.
        /// </summary>
        [Description("Full name of the agent")]
        [Category(SystemVariableCategories.Session)]
        string ExpertFullName { get; }

        /// <summary>
        /// Agent ID in the queue
        /// </summary>
        [Description("ID of the agent")]
        [Category(SystemVariableCategories.Session)]
        int ExpertId { get; }

        /// <summary>
        /// Name of the queue
        /// </summary>
        [Description("Name of the queue")]
        [Category(SystemVariableCategories.QueueStats)]
        string QueueName { get;  }

        /// <summary>
        /// ID of the queue
        /// </summary>
        [Description("Queue ID")]
        [Category(SystemVariableCategories.QueueStats)]
        int QueueID { get; }

        /// <summary>
        /// Is this queue available
        /// </summary>
        [Description("Is the queue available?")]
        [Category(SystemVariableCategories.QueueStats)]
        bool QueueAvailable { get;  }

        /// <summary>
        /// Schedule for this queue.
        /// </summary>
        [Description("Schedule for the queue")]
        [Category(SystemVariableCategories.QueueConfig)]
        Dictionary<DayOfWeek, DateTimeInterval> Schedule { get; }

        /// <summary>
        /// Rollover Queue name
        /// </summary>
        [Description("Name of the rollover queue")]
        [Category(SystemVariableCategories.Session)]
        string RolloverQueueName { get; }

        /// <summary>
        /// Seeker wait time.
        /// </summary>
        [Description("Average wait time for guests in the queue in seconds for the day")]
        [Category(SystemVariableCategories.QueueStats)]
        int SeekerAverageWaitTime { get; }


        /// <summary>
        /// Seeker wait time.
        /// </summary>
        [Description("Average wait time for guests in the queue as TimeSpan for the day")]
        [Category(SystemVariableCategories.QueueStats)]
        TimeSpan SeekerAverageWaitTimeMinutes { get; }


        /// <summary>
        /// Seeker wait time per last hour.
        /// </summary>
        [Description("Average wait time for guests in the queue in seconds over the last hour")]
        [Category(SystemVariableCategories.QueueStats)]
        int SeekerAverageWaitTimeLastHour { get; }

        /// <summary>
        /// Seeker wait time per last hour..
        /// </summary>
        [Description("Average wait time for guests in the queue as TimeSpan over the last hour")]
        [Category(SystemVariableCategories.QueueStats)]
        TimeSpan SeekerAverageWaitTimeLastHourMinutes { get; }

        /// <summary>
        /// Seeker name.
        /// </summary>
        [Description("Display name of the guest")]
        [Category(SystemVariableCategories.Session)]
        string SeekerDisplayName { get; }

        /// <summary>
        /// Seeker full name.
        /// </summary>
        [Description("Full name of the guest")]
        [Category(SystemVariableCategories.Session)]
        string SeekerFullName { get; }

        /// <summary>
        /// Seeker first name.
        /// </summary>
        [Description("First name of the guest")]
        [Category(SystemVariableCategories.Session)]
        string SeekerFirstName { get; }

        /// <summary>
        /// Seeker last name.
        /// </summary>
        [Description("Last name of the guest")]
        [Category(SystemVariableCategories.Session)]
        string SeekerLastName { get; }

        /// <summary>
        /// Seeker IM URI.
        /// </summary>
        [Description("IM URI of the guest")]
        [Category(SystemVariableCategories.Session)]
        string SeekerUri { get;  }

        /// <summary>
        /// Seeker SAM account name.
        /// </summary>
        [Description("SAMaccountName of the guest")]
        [Category(SystemVariableCategories.Session)]
        string SeekerSamAccount { get; }

        /// <summary>
        /// Seeker question.
        /// </summary>
        [Description("Initial guest question")]
        [Category(SystemVariableCategories.Session)]
        string SeekerQuestion { get;  }

        /// <summary>
        /// Seeker chat ID.
        /// </summary>
        [Description("Unique ID of the guest")]
        [Category(SystemVariableCategories.Session)]
        string SeekerToken { get; }

        /// <summary>
        /// Wait time for this seeker.
        /// </summary>
        [Description("Wait time for this guest in seconds")]
        [Category(SystemVariableCategories.Session)]
        int SeekerTimeWaiting { get; }


        /// <summary>
        /// Wait time for this seeker.
        /// </summary>
        [Description("Wait time for this guest as TimeSpan")]
        [Category(SystemVariableCategories.Session)]
        TimeSpan SeekerTimeWaitingMinutes { get; }

        /// <summary>
        /// Expected wait time for this seeker.
        /// </summary>
        [Description("Expected wait time for this guest in seconds")]
        [Category(SystemVariableCategories.Session)]
        int ExpectedWaitTimeSeconds { get;  }

        /// <summary>
        /// Expected wait time for this seeker.
        /// </summary>
        [Description("Expected wait time for this guest as TimeSpan")]
        [Category(SystemVariableCategories.Session)]
        TimeSpan ExpectedWaitTime { get;  }



        /// <summary>
        /// Expected wait time for this seeker over the last hour
        /// </summary>
        [Description("Expected wait time over the last hour for this guest in seconds")]
        [Category(SystemVariableCategories.Session)]
        int ExpectedWaitTimeSecondsLastHour { get;  }

        /// <summary>
        /// Expected wait time for this seeker over the last hour.
        /// </summary>
        [Description("Expected wait time over the last hour for this guest as TimeSpan")]
        [Category(SystemVariableCategories.Session)]
        TimeSpan ExpectedWaitTimeLastHour { get; }

        /// <summary>
        /// Get sum of all seekers waiting in queue
        /// </summary>
        [Description("Count of guests waiting in the queue")]
        [Category(SystemVariableCategories.QueueStats)]
        int WaitingSeekerCount { get; }

        /// <summary>
        /// Number of times the wait message was shown to the seeker
        /// </summary>
        [Description("Number of times the wait message has been displayed to the guest")]
        [Category(SystemVariableCategories.Session)]
        int WaitMessageCount { get; }

        /// <summary>
        /// Original queue name
        /// </summary>
        [Description("Original queue name")]
        [Category(SystemVariableCategories.QueueConfig)]
        string TransferFrom { get; }

        /// <summary>
        /// Rollover queue name
        /// </summary>
        [Description("Rollover queue name")]
        [Category(SystemVariableCategories.QueueConfig)]
        string TransferTo { get; }
        /// <summary>
        /// Seeker email.
        /// </summary>
        [Description("Guest's email address")]
        [Category(SystemVariableCategories.Session)]
        string SeekerEmail { get; }

        /// <summary>
        /// Seeker Custom Properties.
        /// </summary>
        [Description("Custom guest properties defined by web client")]
        [Category(SystemVariableCategories.Session)]
        object Custom { get;  }

        /// <summary>
        /// Conference web URL.
        /// </summary>
        [Description("Conference web URL")]
        [Category(SystemVariableCategories.Session)]
        string ConferenceUri { get; set; }

        /// <summary>
        /// Agent dashboard URL.
        /// </summary>
        [Description("Agent dashboard URL")]
        [Category(SystemVariableCategories.QueueConfig)]
        string ExpertDashboardUrl { get;  }

        /// <summary>
        /// Queue Dashboard URL.
        /// </summary>
        [Description("Queue Dashboard URL")]
        [Category(SystemVariableCategories.QueueConfig)]
        string QueueDashboardUrl { get; }

        /// <summary>
        /// Session Guid.
        /// </summary>
        [Description("Session GUID")]
        [Category(SystemVariableCategories.Session)]
        string SessionGuid { get; }

        /// <summary>
        /// URL Encoded Session Guid.
        /// </summary>
        [Description("Session GUID URL-Encoded")]
        [Category(SystemVariableCategories.Session)]
        string SessionGuidUrlEncoded { get; }

        /// <summary>
        /// Server IP.
        /// </summary>
        [Description("Chime Server address")]
        [Category(SystemVariableCategories.System)]
        string ServerIP { get; }

        /// <summary>
        /// Server FQDN.
        /// </summary>
        [Description("Chime Server FQDN")]
        [Category(SystemVariableCategories.System)]
        string ServerFQDN { get; }

        /// <summary>
        /// Agent Conversation Extension URL.
        /// </summary>
        [Description("Agent Conversation Extension URL")]
        [Category(SystemVariableCategories.QueueConfig)]
        string ExpertCWEUrl { get; }

        /// <summary>
        /// Agent Session Tools Window URL.
        /// </summary>
        [Description("Agent Session Context Window Tools")]
        [Category(SystemVariableCategories.Session)]
        string SessionToolsWindowUrl { get; }

        /// <summary>
        /// webclient URL Referrer.
        /// </summary>
        [Description("If a web guest, URL of the page the guest launched the webclient from")]
        [Category(SystemVariableCategories.Session)]
        string ReferrerUrl { get; }


        /// <summary>
        /// Get problem type tags for current conversation.
        /// </summary>
        [Description("First problem tag chosen by the guest")]
        [Category(SystemVariableCategories.Session)]
        string PrimarySkillTag { get; }


        /// <summary>
        /// Get problem type tags for current conversation.
        /// </summary>
        [Description("All problem tags assigned to the guest's chat session")]
        [Category(SystemVariableCategories.Session)]
        string SkillTags { get; }

        /// <summary>
        /// Get feedback Survey link for current conversation.
        /// </summary>
        [Description("Chat Session Feedback Survey URL")]
        [Category(SystemVariableCategories.Session)]
        string SessionFeedbackUrl { get; }


        /// <summary>
        /// Sender of the current message.
        /// </summary>
        [Description("Sender of the current message")]
        [Category(SystemVariableCategories.Session)]
        string MessageSender { get; set; }

        /// <summary>
        /// Bot name
        /// </summary>
        [Description("Name of the external bot currently invoked")] 
        [Category(SystemVariableCategories.Session)]
        string BotName { get; set; }

        /// <summary>
        /// Text 
        /// </summary>
        [Description("Message text sent from an external bot")]
        [Category(SystemVariableCategories.Session)]
        string Text { get; set; }

        /// <summary>
        /// SelectedOption Text
        /// </summary>
        [Description("Selected interview option")]
        [Category(SystemVariableCategories.Session)]
        string SelectedOption { get; set; }

        /// <summary>
        /// Approximate position of seeker in queue
        /// </summary>
        [Description("Approximate position of seeker in queue")]
        [Category(SystemVariableCategories.Session)]
        int PositionInQueue { get; }

        /// <summary>
        /// Get total chats in a queue
        /// </summary>
        [Description("Total chat sessions in the queue")]
        [Category(SystemVariableCategories.QueueStats)]
        int TotalSessionCount { get; }

        /// <summary>
        /// Get total chats in a connected status
        /// </summary>
        [Description("Number of connected sessions in the queue")]
        [Category(SystemVariableCategories.QueueStats)]
        int ConnectedSessionCount { get; }

        /// <summary>
        /// Generates a Click-to-Chat link for the Teams client
        /// </summary>
        [Description("Teams Click-to-Chat URL")]
        [Category(SystemVariableCategories.QueueConfig)]
        string TeamsClickToChatLink { get; }

        /// <summary>
        /// Generates a state of the session e.g. seeker, engaged, parked, ringing, rollover
        /// </summary>
        [Description("Current State of the session")]
        [Category(SystemVariableCategories.Session)]
        string SessionState { get; }
    }
}
