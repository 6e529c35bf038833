using Chime.Settings;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.ServiceProcess;
using ChimeSH;
using DataLayer;
using QueueBot.Core;
using QueueBot.Core.TextResources;
using QueueBot.Interfaces;

using System.Threading;

namespace ChimeSH
{
	/// <summary>
	/// Holds the bookkeeping for one queue, and pairs it with an immutable record of how that
	/// queue's startup went. StartupStatus can be made only through its three factories, which fix
	/// whether startup succeeded and what details were reported. ToString turns it into a one-line
	/// summary.
	/// </summary>
	public class QueueRecord
	{
		public int QueueId { get; }

        public ManualResetEvent StartupHandle { get; }

		public System.Diagnostics.Process QueueProcess { get; set; }

		public HashSet<int> DisabledExperts { get; }

		public bool Availability { get; set; }

		public StartupStatus StartupStatus { get; set; }

		public List<AliasDispatcherHealth> AliasStatus { get; set; }

		public QueueRecord(int queueId, IEnumerable<int> disabledExpertIds)
		{
            QueueId = queueId;

            Availability = false;

            // Created unsignalled, so any thread waiting on it blocks until the queue's startup
            // signals it.
            StartupHandle = new ManualResetEvent(false);

            // Copies the given ids into a set; duplicate ids collapse into one entry.
            DisabledExperts = new HashSet<int>(disabledExpertIds);

            AliasStatus = new List<AliasDispatcherHealth>();
        }
	}

	public class StartupStatus
	{
		// Whether the queue started properly
		public bool Success { get; }

		// Potential warnings / failure details from starting the queue
		public string Details { get; }

        public int QueueId { get; }

		// Convenience method for when a queue starts with warnings
		public bool HasWarnings => !string.IsNullOrEmpty(Details);

		private StartupStatus(int queueId, bool success, string details)
		{
            QueueId = queueId;
			Success = success;
			Details = details;
		}

		public static StartupStatus Succeeded(int queueId)
		{
			// Success with empty details makes HasWarnings false. SucceededWithWarnings with a
			// null or empty string also reports no warnings.
			return new StartupStatus(queueId, true, string.Empty);
		}

		public static StartupStatus SucceededWithWarnings(int queueId, string details)
		{
			return new StartupStatus(queueId, true, details);
		}

		public static StartupStatus Failed(int queueId, string details)
		{
			return new StartupStatus(queueId, false, details);
		}

		public override string ToString()
		{
			// For example, Failed(3, "timeout") gives "Queue 3 Started: False Failure Details =
			// timeout", and Succeeded(5) gives "Queue 5 Started: True " with a trailing space.
			var detail = Success
					   ? (HasWarnings ? $"Warnings = {Details}" : string.Empty)
					   : $"Failure Details = {Details}";
			return $"Queue {QueueId} Started: {Success} {detail}";
		}
	}
}
