using Chime.Enums;
using DataLayer.Data;
using System;
using System.Collections.Generic;

namespace DataLayer.DTOs.Dashboard {
	using DataLayer.Data;
	/// <summary>
	/// Lower-case names become the JSON keys as written.
	/// </summary>
	public class AgentDashboard {
		public string name { get; set; }
		public int id { get; set; }
		public string guid { get; set; }
		public int waiting { get; set; }
		public string queueState { get; set; }
		public int onlineAgentCount { get; set; }
		public List<SessionDetailsTemp> myActiveSessions { get; set; }
		public string ASA { get; set; }
		public string avgChatDuration { get; set; }
		public string conversationCount { get; set; }
		public double concurrency { get; set; }
	}

	public struct Agent {
		public int ExpertId { get; }
		public string DisplayName { get; }
		public int QueueId { get; }
		/// <summary>
		/// Requires the Expert navigation to be loaded. A default Agent has ExpertId 0 and a null
		/// DisplayName.
		/// </summary>
		public Agent(QueueExpert qe) {
			ExpertId = qe.ExpertID;
			DisplayName = qe.Expert.FirstName + " " + qe.Expert.LastName;
			QueueId = qe.QueueID;
		}

		public Agent(int id, int qid, string dn) {
			ExpertId = id;
			QueueId = qid;
			DisplayName = dn;
		}
	}

	public class ExpertAcceptDeclineRecord {
		public int SessionId { get; set; }
		public string ExpertName { get; set; }
		public int ExpertId { get; set; }
		public bool Accepted { get; set; }
		public DateTime? Timestamp { get; set; }
		public ExpertResponse DeclineReason { get; set; }
		public string ExpertEmail { get; set; }
		/// <summary>
		/// Marks a session the seeker left. ExpertId -1 stands for no expert, and ExpertEmail stays
		/// null.
		/// </summary>
		public static ExpertAcceptDeclineRecord DroppedSeeker(int sessionId, DateTime sessionEndTime) {
			return new ExpertAcceptDeclineRecord {
				SessionId = sessionId,
				Timestamp = sessionEndTime,
				ExpertId = -1,
				ExpertName = string.Empty,
				Accepted = false,
				DeclineReason = ExpertResponse.Dropped
			};
		}

		public ExpertAcceptDeclineRecord (SessionExpert se){
			SessionId = se.SessionID;
			ExpertId = se.ExpertID;
			ExpertName = se.Expert.FirstName + " " + se.Expert.LastName;
			ExpertEmail = se.Expert.Email;
			Accepted = se.Participated;
			Timestamp = se.Timestamp;
			// A missing reason maps to Accept if the expert participated, otherwise Unknown. A
			// stored reason is used as is, even when Participated is true.
			if (se.DeclineReason == null){
				DeclineReason = Accepted ? ExpertResponse.Accept : ExpertResponse.Unknown;
			} else  {
				DeclineReason = (ExpertResponse)se.DeclineReason;
			}
		}

		private ExpertAcceptDeclineRecord() { }
	}

	public class ExpertQueueAvailabilityRecord {

		public ExpertQueueAvailabilityRecord() { }

		public ExpertQueueAvailabilityRecord(QueueAgentAvailability qaa) {
			ExpertID = qaa.ExpertID;
			QueueID = qaa.QueueID;
			Timestamp = qaa.Timestamp;
			BecameAvailable = qaa.BecameAvailable;
			IMPresence = qaa.IMPresence;
		}

		/// <summary>
		/// Null counts as enabled in PresenceValue; only an explicit false reads "Disabled".
		/// </summary>
		public bool? IsEnabled { get; set; }
		public bool NoChats { get; set; }
		public int ExpertID { get; set; }
		public int QueueID { get; set; }
		public DateTime Timestamp { get; set; }
		public bool BecameAvailable { get; set; }
		public int? IMPresence { get; set; }
		/// <summary>
		/// A missing presence reads as Unknown.
		/// </summary>
		public string IMPresenceStr => IMPresence == null ? 
			PresenceAvailability.Unknown.ToString() :
			((PresenceAvailability)IMPresence.Value).ToString();
		public string QueueName { get; set; }

		/// <summary>
		/// Synthetic records always mark the expert as enabled.
		/// </summary>
		public static ExpertQueueAvailabilityRecord Online(DateTime timestamp, int expertID, int queueID) {
			return new ExpertQueueAvailabilityRecord {
				Timestamp = timestamp,
				BecameAvailable = true,
				ExpertID = expertID,
				QueueID = queueID,
				IMPresence = (int)PresenceAvailability.Online,
				IsEnabled = true,
			};
		}

        public static ExpertQueueAvailabilityRecord Offline(DateTime timestamp, int expertID, int queueID, bool noChats = false)
        {
			return new ExpertQueueAvailabilityRecord {
				Timestamp = timestamp,
				BecameAvailable = false,
				ExpertID = expertID,
				QueueID = queueID,
				IMPresence = (int)PresenceAvailability.Offline,
                IsEnabled = true,
                NoChats = noChats
			};
		}
	}

	public static class ExpertQueueAvailabilityRecordExtensions {
		/// <summary>
		/// The checks run in priority order: no record gives "None", then NoChats, then Disabled.
		/// So an offline record with noChats set reads "No Chats", not "Offline".
		/// </summary>
		public static string PresenceValue(this ExpertQueueAvailabilityRecord r) {
			if (r == null) return "None";
			if (r.NoChats) return "No Chats";
			if (r.IsEnabled == false) return "Disabled";
			return r.IMPresenceStr;
		}
	}
}
