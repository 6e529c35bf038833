using System.Web;

namespace DataLayer.DTOs.Outage
{
    public class MarkOutageModel
	{
        public int queueID { get; set; }
        public int outageID { get; set; }
	}
}
