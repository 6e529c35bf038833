/*
 * Records a session's start time and rating. A missing rating becomes 0 through GetValueOrDefault,
 * so an unrated session looks the same as a zero rating here. ToString emits indented JSON.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Report
{
    public class SessionRating
    {

        public SessionRating(Session s)
        {
            this.Rating = s.Rating.GetValueOrDefault();
            this.SessionStartTime = s.SessionStartTime;
        }
        public DateTime SessionStartTime { get; set; }
        public float Rating { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
