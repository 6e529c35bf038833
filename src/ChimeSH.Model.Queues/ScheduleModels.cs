/*
 * Carries a queue ID, a schedule and two flags, isScheduled and alwaysOn, with no logic of its
 * own.
 */
using DataLayer;
using DataLayer.DTOs;
using log4net;

namespace ChimeSH.Model.Queues
{
	public class SetQueueScheduleModel
	{
		public int queueId { get; set; }

		public bool isScheduled { get; set; }

		public QueueScheduleData schedule { get; set; }

		public bool alwaysOn { get; set; }
	}
}
