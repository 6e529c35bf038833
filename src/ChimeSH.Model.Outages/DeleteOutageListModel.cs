/*
 * Pairs a queue ID with an array of DeleteByIdModel entries and has no logic of its own.
 */
using ChimeSH.Model.Queues;
using log4net;
using Nancy;

namespace ChimeSH.Model.Outages
{
	class DeleteOutageListModel
	{
		public int queueid { get; set; }

		public ChimeSH.Model.Common.DeleteByIdModel[] outages { get; set; }

		public DeleteOutageListModel()
		{
			
		}
	}
}
