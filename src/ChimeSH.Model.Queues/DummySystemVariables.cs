/*
 * Provides a filled-in set of system and alert variables with no live session behind it. The
 * general properties are auto-properties, and most of them are never assigned, so they keep their
 * type defaults. The date and time properties read the clock on each access. The alert block
 * returns fixed sample values computed by expression bodies. The class is marked Serializable, and
 * every property is public.
 */
using Chime.ReportUtilities;
using DataLayer;
using DataLayer.DTOs.Report;
using log4net;
using Nancy;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using QueueBot.Interfaces;

namespace ChimeSH.Model.Queues
{
	/// <summary>
	/// A dummy class to hold system variables for the /vars and /test enpoints
	/// </summary>
	[Serializable]
	public class DummySystemVariable : ISystemVariables, IAlertSystemVariables
	{
		public string Text { get; set; }
		public string BotName { get; set; }
		/// <summary>
		/// Properties with private setters are never assigned in this class, so they always read as
		/// 0, null, false or TimeSpan.Zero.
		/// </summary>
		public int AvailableExpertsCount { get; private set; }
		public string ChatID { get; private set; }
		public string ConnectedExpert { get; private set; }
		/// <summary>
		/// Each read formats the current local date and time with the short patterns, so two reads
		/// can differ.
		/// </summary>
		public string CurrentDate => DateTime.Now.ToShortDateString();
		public string CurrentTime => DateTime.Now.ToShortTimeString();
		/// <summary>
		/// Get-only auto-properties without initializers, like this one, PositionInQueue and
		/// SessionState, stay at their defaults for the object's whole life.
		/// </summary>
		public bool IsConnectedWithAgent { get; }
		public int NumberOfAgentsConnected { get; set; }
		public List<ISysVarExpert> ConnectedAgents { get; set; }
		public List<ISysVarExpert> OtherAgents { get; set; }
		public ISysVarExpert Agent { get; set; }
		public string ExpertDisplayName { get; private set; }
		public string ExpertEmail { get; private set; }
		public string ExpertFirstName { get; private set; }
		public string ExpertFullName { get; private set; }
		public string ExpertLastName { get; private set; }
		public int ExpertId { get; private set; }
		public string QueueName { get; private set; }
		public int QueueID { get; set; }
		public bool QueueAvailable { get; }
		/// <summary>
		/// Settable members such as Text, Schedule and ServerFQDN are the only values a caller can
		/// fill in; everything else is fixed or default.
		/// </summary>
		public Dictionary<DayOfWeek, DateTimeInterval> Schedule { get; set; }
		public string RolloverQueueName { get; private set; }
		public int SeekerAverageWaitTime { get; private set; }
		public TimeSpan SeekerAverageWaitTimeMinutes { get; private set; }
		public int SeekerAverageWaitTimeLastHour { get; private set; }
		public TimeSpan SeekerAverageWaitTimeLastHourMinutes { get; private set; }
		public string SeekerDisplayName { get; private set; }
		public string SeekerFullName { get; private set; }
		public string SeekerFirstName { get; private set; }
		public string SeekerLastName { get; private set; }
		public string SeekerUri { get; private set; }
		public string SeekerSamAccount { get; private set; }
		public string SeekerQuestion { get; private set; }
		public string SeekerToken { get; private set; }
		public int SeekerTimeWaiting { get; private set; }
		public TimeSpan SeekerTimeWaitingMinutes { get; private set; }
		public int ExpectedWaitTimeSeconds { get; private set; }
		public TimeSpan ExpectedWaitTime { get; private set; }
		public int ExpectedWaitTimeSecondsLastHour { get; private set; }
		public TimeSpan ExpectedWaitTimeLastHour { get; private set; }
		public int WaitingSeekerCount { get; private set; }
		public int WaitMessageCount { get; set; }
		public string TransferFrom { get; private set; }
		public string TransferTo { get; private set; }
		public string SeekerEmail { get; private set; }
		public string InterviewNodeSelected { get; set; }
		public string ChatHistory { get; set; }
		public string LastStatusModified { get; set; }
		public object Custom { get; private set; }
		public string ConferenceUri { get; set; }
		public string QueueDashboardUrl { get; private set; }
		public string ExpertDashboardUrl { get; private set; }
		public string SessionGuid { get; set; }
		public string SessionGuidUrlEncoded { get; set; }
		public string ServerIP { get; set; }
		public string ServerFQDN { get; set; }
		public string ExpertCWEUrl { get; set; }
		public string SessionToolsWindowUrl { get; set; }
		public string ReferrerUrl { get; private set; }

		#region Alert variables
		public string AlertTitle => "There will be a service outage";
		public int AlertId => 42;
		public string RecipientUri => "jsmith@example.com";
		public string RecipientName => "Jerry Smith";
		public string SenderUri => "rsanchez@example.com";
		public string SenderName => "Rick Sanchez";
		/// <summary>
		/// Built on each read from ServerFQDN, which starts null, so the result is just
		/// "/Chime/Alert/42/1" until ServerFQDN is set.
		/// </summary>
		public string AlertUrl => ServerFQDN + "/Chime/Alert/42/1";
		public string PrimarySkillTag => "Password Reset";
		public string SkillTags => "Password Reset, Windows";
		/// <summary>
		/// A new GUID is generated on every read, so repeated reads never return the same URL.
		/// </summary>
		public string SessionFeedbackUrl => "http://example.com/Chime/#!/guest/rate-session/" + Guid.NewGuid().ToString();

		public string MessageSender { get; set; }
		public string SelectedOption { get; set; }
		public int PositionInQueue { get; }
		public int TotalSessionCount { get; set; }
		public int ConnectedSessionCount { get; set; }

		public string TeamsClickToChatLink => "https://teams.microsoft.com/l/chat/0/0?users=28:deadbeef-1234-5678-90ab-0123456789ab";

		public string SessionState { get; }
		#endregion

	}
}
