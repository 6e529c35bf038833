/*
 * Loads one outage by its ID when constructed; QueueID and QueueName are never set here and stay 0
 * and null.
 */
using DataLayer;
using DataLayer.DTOs;
using log4net;
using Nancy;
using ChimeSH.Model.Common;
using QueueBot;
using System.IO.Compression;

namespace ChimeSH.Model.Outages
{
	public class OutageViewModel : ModelBase
	{
		public int QueueID { get; set; }
		public string QueueName { get; set; }
		public QueueOutage Outage { get; set; }

		public OutageViewModel(int outageID, NancyContext context) : base(context)
		{
			Outage = OutageData.Instance.GetOutage(outageID);
		}
	}
}
