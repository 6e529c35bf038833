/*
 * Pairs an agent's display name, built as first name and last name joined by one space, with a
 * nullable wait time supplied by the caller; ToString emits the pair as indented JSON.
 */
using System;
using System.Xml.Serialization;
using DataLayer.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataLayer.DTOs.Report
{
    using DataLayer.Data;
    public class AgentASA
    {
        public AgentASA(Expert expert, TimeSpan? waitTime)
        {
            this.AgentFullName = expert.FirstName + " " + expert.LastName;
            this.WaitTime = waitTime;
        }
        public string AgentFullName { get; set; }
        public TimeSpan? WaitTime { get; set; }
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
