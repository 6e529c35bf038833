/*
 * Pairs a queue ID with one QueueStandardReply and has no logic.
 */
using DataLayer.DTOs;

namespace ChimeSH.Model.Queues
{
	public class SaveStandardReplyModel
	{
		public int queueID { get; set; }

		public QueueStandardReply reply { get; set; }
	}
}
