using Chime.Enums;
using DataLayer.Data;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DataLayer.DTOs.Queue {
	/// <summary>
	/// Routing view of a queue. Validate rejects only negative values and duplicate tags, and null
	/// values pass.
	/// </summary>
	public class RoutingSettings {
		// Routing Method
		public int RoutingMethod { get; set; }
		public bool RouteByPriority { get; set; }
		// Queue Inactivity
		public int? SeekerTimeoutSeconds { get; set; }
		// Queue Rollover
		public int? RolloverQueueId { get; set; }
		// Expert Accept Timeout
		public int? ExpertAcceptTimeoutSeconds { get; set; }
		// Seeker Update Interval
		public int? SeekerNotificationInterval { get; set; }
		
		// Best Match Routing Tag Settings
		public bool RenderRoutingMenuLyncClient { get; set; }
		public bool RenderRoutingMenuWebClient { get; set; }
		public RoutingTagDisplay RoutingTagDisplay { get; set; }
		public List<SkillTag> QueueRoutingTags { get; set; }

		public List<SkillTag> AllRoutingTags { get; set; }

		public bool FifoRouting { get; set; }

		public int RoutingTagMenuTimeout { get; set; }

		public RoutingOptions RoutingOptions { get; set; }

		public int QueueId { get; set; }

		public TeamsChannel TeamsChannel { get; set; }

		public string DefaultServiceUrl { get; set; }

		public int AutoDeflectionMode { get; set; }


		// MS Teams Integration Settings
		public bool WebOnlyNotifications { get; set; }
		public bool MentionAgents { get; set; }
		public bool HideAcceptInTeamsButtonWebUi { get; set; }
		public bool ForceInviteAccept { get; set; }

        public RoutingSettings() { }

		public RoutingSettings(Data.Queue q) {
			ExpertAcceptTimeoutSeconds = q.AcceptTimeout;
			RolloverQueueId = q.RolloverQueueID;
			// RoutingStrategy packs both the method and the priority flag. Update recombines them
			// with ParseRoutingParameters.
			RouteByPriority = q.RoutingStrategy.ExtractRoutingParameters().RouteByPriority;
			RoutingMethod = q.RoutingStrategy.ExtractRoutingParameters().RouteMethod;
			SeekerNotificationInterval = q.SeekerNotificationInterval;
			SeekerTimeoutSeconds = q.SeekerTimeOut;
			RenderRoutingMenuLyncClient = q.ShowBestMatchMenu_LyncClient;
			RenderRoutingMenuWebClient = q.ShowBestMatchMenu_WebClient;
			FifoRouting = q.FifoRouting;
			RoutingTagMenuTimeout = q.BestMatchMenuTimeout;
			RoutingTagDisplay = (RoutingTagDisplay)q.LandingPageRoutingTagDisplay;
			RoutingOptions = (RoutingOptions)q.RoutingOptions;
			QueueId = q.QueueID;
			TeamsChannel = new TeamsChannel(q.QueueTeamChannels);
			// Falls back to a fixed default service URL when none is stored.
			DefaultServiceUrl = q.DefaultServiceUrl ?? "https://smba.trafficmanager.net/amer/";
			AutoDeflectionMode = q.AutoDeflectionMode;
			// The four Teams booleans are derived from RoutingOptions. Update writes only
			// RoutingOptions, so changing these booleans alone is not saved.
			WebOnlyNotifications = RoutingOptions.HasFlag(RoutingOptions.WebOnlyNotifications);
			MentionAgents = RoutingOptions.HasFlag(RoutingOptions.MentionAgents);
			HideAcceptInTeamsButtonWebUi = RoutingOptions.HasFlag(RoutingOptions.HideAcceptInTeamsButtonWebUi);
			ForceInviteAccept = RoutingOptions.HasFlag(RoutingOptions.ForceInviteAccept);
		}

		public void Update(Data.Queue  queue) {
			RouteMethods rm =  Chime.Enums.RoutingUtils.ParseRoutingParameters(RoutingMethod, RouteByPriority);

			// A zero or negative menu timeout is replaced with the default on this object as well
			// as on the queue.
			if (RoutingTagMenuTimeout <=0 ) {
				RoutingTagMenuTimeout = RoutingTagMenuSettings.DefaultRoutingTagMenuTimeout;
			}
            
			// Null values default to a seeker timeout of 300, an accept timeout of 30 and a
			// notification interval of 30.
			queue.SeekerTimeOut = this.SeekerTimeoutSeconds ?? 300;
			queue.RolloverQueueID = this.RolloverQueueId;
			queue.AcceptTimeout = ExpertAcceptTimeoutSeconds ?? 30;
			queue.SeekerNotificationInterval = SeekerNotificationInterval ?? 30;
			queue.RoutingStrategy = (int)rm;
			queue.ShowBestMatchMenu_LyncClient = RenderRoutingMenuLyncClient;
			queue.ShowBestMatchMenu_WebClient = RenderRoutingMenuWebClient;
			queue.FifoRouting = FifoRouting;
			queue.BestMatchMenuTimeout = RoutingTagMenuTimeout;
			queue.LandingPageRoutingTagDisplay = (int)RoutingTagDisplay;
			queue.RoutingOptions = (int) RoutingOptions;

			// Creates the team channel row if missing. TeamsChannel itself must be non-null or the
			// lines below throw.
			if (queue.QueueTeamChannels == null) {
				queue.QueueTeamChannels = new QueueTeamChannel();
			}
			queue.QueueTeamChannels.ChannelName = TeamsChannel.ChannelName ?? string.Empty;
			queue.QueueTeamChannels.TeamsChannelId = TeamsChannel.ChannelId ?? string.Empty;
			// TeamId is copied as is, without the empty-string fallback used for the name and
			// channel ID.
			queue.QueueTeamChannels.TeamId = TeamsChannel.TeamId;
			queue.DefaultServiceUrl = DefaultServiceUrl;
			queue.AutoDeflectionMode = AutoDeflectionMode;
		}

		public void Validate () {
			// Comparisons on a null int? are false, so null values pass validation.
			if (ExpertAcceptTimeoutSeconds < 0) {
				throw new ArgumentException("Invalid Expert Accept Timeout. Value cannot be negative");
			}
			if (SeekerTimeoutSeconds < 0){
				throw new ArgumentException("Invalid Seeker Timeout. Value cannot be negative");
			}
			if (SeekerNotificationInterval < 0) {
				throw new ArgumentException("Invalid Seeker Update Interval. Value cannot be negative");
			}
			if (RoutingTagMenuTimeout < 0) {
				throw new ArgumentException("Invalid Routing Tag Menu Timeout. Value cannot be negative");
			}
			// QueueRoutingTags must be non-null, or Distinct throws ArgumentNullException.
			CheckForDuplicateRoutingTags(QueueRoutingTags);
		}

		public static void CheckForDuplicateRoutingTags(List<SkillTag> tags){
			// Tags count as duplicates by BestMatchID alone.
			var distinctTags = tags.Distinct(new QueueRoutingTagEqualityComparer()).ToList();
			if (distinctTags.Count != tags.Count){
				var duplicateTags = tags.Except(distinctTags);
				StringBuilder builder = new StringBuilder("Invalid Queue Routing Tags. Values cannot contain duplicate BestMatch IDs: ");
				// Aggregate puts each next ID in front, so the IDs appear in reverse order. For
				// example, 3 then 5 gives "5, 3".
				builder.AppendFormat(duplicateTags.Select(kvp => kvp.BestMatchID.ToString()).Aggregate((workingSentence, next) => next + ", " + workingSentence));
				throw new ArgumentException(builder.ToString());
			}
		}

		/// <summary>
		/// Returns true or false if the parameterized list is an ordered list of counting numbers
		/// starting at 1
		/// </summary>
		/// <param name="values">Numbers to check</param>
		/// <returns>Boolean: True if the list is ordered by counting numbers, false otherwise</returns>
		public static bool AreBestMatchSortingValuesCountingNumbers(IOrderedEnumerable<int> values) {
			// For example, 1,2,3 gives true; 1,3 gives false; 2,3 gives false; an empty sequence
			// gives true.
			int startNumber = 1;
			foreach (var i in values.ToList()) {
				if (i != startNumber++) {
					return false;
				}
			}
			return true;
		}

		public override string ToString() {
			return JsonConvert.SerializeObject(this, Formatting.Indented);
		}

		/// <summary>
		/// Two tags are equal when their BestMatchID matches, whatever their other fields.
		/// </summary>
		private class QueueRoutingTagEqualityComparer : IEqualityComparer<SkillTag> {
			public bool Equals(SkillTag x, SkillTag y) {
				return x.BestMatchID.Equals(y.BestMatchID);
			}

			public int GetHashCode(SkillTag x) {
				return x.BestMatchID.GetHashCode();
			}
		}
    }
}
