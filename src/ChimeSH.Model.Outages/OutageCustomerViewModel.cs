/*
 * Gathers one queue's ID, its name and only its active outages; the constructor fills all three
 * from the data layer, replacing the -1 and null defaults.
 */
using DataLayer;
using DataLayer.DTOs;
using log4net;
using Nancy;
using ChimeSH.Model.Common;
using System.Collections.Generic;

namespace ChimeSH.Model.Outages
{
	public class OutageCustomerViewModel : ModelBase
	{
		public string QueueName { get; set; } = null;

		public int QueueID { get; set; } = -1;

		public List<QueueOutage> Outages { get; set; }

		public OutageCustomerViewModel(int queueID, NancyContext context) : base(context)
		{
			this.QueueID = queueID;
			this.QueueName = QueueData.Instance.GetQueueName(queueID);
			this.Outages = OutageData.Instance.GetActiveOutagesInQueue(queueID);
		}
	}
}
