/*
 * Holds whether a queue is scheduled, its nullable on and off times, and an always-on flag.
 */
using System;

namespace ChimeSH.Model.Dashboard
{
    public class DashboardSchedule
    {
        public bool isScheduled { get; set; }
        public DateTime? On { get; set; }
        public DateTime? Off { get; set; }
        public bool AlwaysOn { get; set; }

    }
}
