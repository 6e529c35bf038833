using DataLayer;
using log4net;

namespace ChimeSH.Model.Queues
{
	/// <summary>
	/// Request body naming a queue and the session tag to add.
	/// </summary>
	public class CreateSessionTagModel
	{
		public int QueueId { get; set; }
		public string Tag { get; set; }
	}
}
