/*
 * Builds the dashboard agent list for one queue. GetAgentsInQueue reads the queue's filtered
 * membership rows into TempDashboardAgent objects, removes repeated experts and caps each one's
 * concurrent-chat limit. GetDashboardAgents combines these with the availability map from the base
 * class to produce DashboardAgent entries with a status code and a role. TempDashboardAgent
 * compares by ExpertID alone, which is what lets the duplicate removal work.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Linq.Expressions;
using Chime.Enums;
using DataLayer.Data;
using DataLayer.DTOs.Dashboard;

namespace DataLayer
{
	public class DashboardAgentList : AgentAvailabilityCalculator
	{
		public DashboardAgentList(IDataContext db, int queueId) : base(db, queueId) { }

		/// <returns>
		/// List of experts in the queue, their login names and whether or not their qas are paged out
		/// </returns>
		public List<TempDashboardAgent> GetAgentsInQueue()
		{
			var queueExperts = QueueExpertFilters.Active(QueueExpertFilters.InQueue(DB.Repository<QueueExpert>(), QueueId)).Select(e=> new TempDashboardAgent(e.ExpertID)
			{
				DisplayName = e.Expert.FirstName + " " + e.Expert.LastName, LoginName = e.Expert.LoginName,
				Sip = e.Expert.URI,
				NoChats = e.DisabledAtStart,
				IsQueueEnabled = e.Queue.IsEnabled,
				Admin = e.Expert.IsAdmin,
				Manager = e.IsManager,
				Reviewer = e.ReadOnly,
				Guid = e.Expert.GUID,
				MaxConcurrent = e.Expert.MaxConcurrent
			}).ToList();



			// Distinct uses TempDashboardAgent equality, so one entry per ExpertID remains, the
			// first in list order.
			queueExperts = queueExperts.Distinct().ToList();

			// Example: two dispatchers for the queue give a cap of 3, so an expert whose
			// MaxConcurrent is 5 is lowered to 3.
			var maxRobotCount = 1 + DB.Repository<AliasDispatcher>().Count(a => a.QueueID == QueueId);
			//queueExpert.Expert.MaxConcurrent should not be allowed to be more than the number of robots
			foreach (var queueExpert in queueExperts)
			{
				if (queueExpert.MaxConcurrent > maxRobotCount)
				{
					queueExpert.MaxConcurrent = maxRobotCount;
				}
			}

			return queueExperts;
		}

		/// <summary>
		/// Static so a caller can pass an availability map it already holds; experts missing from
		/// the map come out unavailable.
		/// </summary>
		public static List<DashboardAgent> GetDashboardAgents(List<TempDashboardAgent> queueExperts, Dictionary<int,bool> availables)
		{
			return queueExperts.Select(e => new DashboardAgent()
			{
				name = e.DisplayName,
				sip = e.Sip,
				id = e.ExpertID,
				available = e.Availability(availables),
				role = e.GetRole().Pretty(),
				loginName = e.LoginName,
				Guid = e.Guid,
				maxConcurrent = e.MaxConcurrent
			}).ToList();
		}

		public List<DashboardAgent> GetDashboardAgents()
		{
			var queueExperts = GetAgentsInQueue();
			var availables = AgentAvailabilityStates();

			return GetDashboardAgents(queueExperts, availables);
		}

		public class TempDashboardAgent : IEquatable<TempDashboardAgent>
		{
			public bool Equals(TempDashboardAgent other)
			{
				if (ReferenceEquals(null, other)) return false;
				if (ReferenceEquals(this, other)) return true;
				// Equality rests on ExpertID alone; the other fields may differ.
				return ExpertID == other.ExpertID;
			}

			public override bool Equals(object obj)
			{
				if (ReferenceEquals(null, obj)) return false;
				if (ReferenceEquals(this, obj)) return true;
				// Requires the exact same runtime type, so a derived instance never equals a base
				// one.
				if (obj.GetType() != GetType()) return false;
				return Equals((TempDashboardAgent)obj);
			}

			public override int GetHashCode()
			{
				// Returning ExpertID keeps hashing consistent with the ExpertID-only equality.
				return ExpertID;
			}

			public static bool operator ==(TempDashboardAgent left, TempDashboardAgent right)
			{
				// Static object.Equals handles a null on either side before calling the override.
				return Equals(left, right);
			}

			public static bool operator !=(TempDashboardAgent left, TempDashboardAgent right)
			{
				return !Equals(left, right);
			}

			public string DisplayName { get; set; }
			public string LoginName { get; set; }
			public string Sip { get; set; }
			public int ExpertID { get; }
			public bool NoChats { get; set; }
			public bool IsQueueEnabled { get; set; }
			public Guid Guid { get; set; }
			public bool Admin { get; set; }
			public bool Manager { get; set; }
			public bool? Reviewer { get; set; }
			public int MaxConcurrent { get; set; }
			public TempDashboardAgent(int expertId)
			{
				this.ExpertID = expertId;
			}

			/// <summary>
			/// Precedence: a disabled queue wins over NoChats, NoChats wins over the map, and a
			/// missing or false map entry counts as unavailable.
			/// </summary>
			public int Availability(Dictionary<int, bool> availableExperts)
			{
				
				if (!IsQueueEnabled)
				{
					return DTOs.ExpertStatus.Unavailable;
				}

				if (NoChats)
				{
					return DTOs.ExpertStatus.NoChats;
				}

				if (availableExperts.ContainsKey(ExpertID) && availableExperts[ExpertID])
				{
					return DTOs.ExpertStatus.Available;
				}

				return DTOs.ExpertStatus.Unavailable;
			}

			/// <summary>
			/// Highest role wins: Admin, then Manager, then Reviewer only when it is true (null
			/// counts as not), otherwise Agent.
			/// </summary>
			public MaxRolePermissions GetRole()
			{
				if (Admin)
				{
					return MaxRolePermissions.Admin;
				}
				if (Manager)
				{
					return MaxRolePermissions.Manager;
				}
				if (Reviewer == true)
				{
					return MaxRolePermissions.Reviewer;
				}

				return MaxRolePermissions.Agent;
			}


		}

	}
}
