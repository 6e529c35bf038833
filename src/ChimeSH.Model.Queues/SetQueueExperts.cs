/*
 * Pairs a queue ID with an array of QueueExpert entries and has no logic.
 */
using DataLayer;
using log4net;
using DataLayer.DTOs;

namespace ChimeSH.Model.Queues
{
	public class SetQueueExpertsModel
	{
		public int queueId { get; set; }

		public QueueExpert[] experts { get; set; }
	}
}
