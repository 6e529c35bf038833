using DataLayer;
using log4net;

namespace ChimeSH.Model.Queues
{
	/// <summary>
	/// Request body naming a queue and the ID of the tag to remove.
	/// </summary>
	public class DeleteSessionTagModel
	{
		public int QueueId { get; set; }
		public int tagID { get; set; }
	}
}
