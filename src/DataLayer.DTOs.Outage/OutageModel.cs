using System;
using System.Web;

namespace DataLayer.DTOs.Outage
{
    public class CreateOutageModel
	{
        public int queueID { get; set; }
        public string title { get; set; }
        public string body { get; set; }
        public Boolean isScheduled { get; set; }
        public Boolean isPlanned { get; set; }
        public DateTime? outageStart { get; set; }
        public DateTime? outageStop { get; set; }

        public void FixUp()
        {
            this.outageStart = outageStart.HasValue ? outageStart.Value.ToUniversalTime() : DateTime.UtcNow;
            if (this.outageStop.HasValue)
            {
                this.outageStop = outageStop.Value.ToUniversalTime();
            }
        }
    }
}
