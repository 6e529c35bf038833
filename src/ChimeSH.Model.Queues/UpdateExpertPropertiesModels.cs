/*
 * Carries a queue ID, an array of QueueExpert entries and a QueueVirtualAgents value, without
 * logic.
 */
using DataLayer;
using DataLayer.DTOs;
using DataLayer.DTOs.Queue;
using log4net;

namespace ChimeSH.Model.Queues
{
	public class SetUpdateExpertPropertiesModel
	{
		public int queueId { get; set; }

		public QueueExpert[] experts { get; set; }

		public QueueVirtualAgents virtualAgents { get; set; }
	}
}
