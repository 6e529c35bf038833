/*
 * Wraps trend lines under the key line; the constructor starts the list empty so lines can be
 * added right away.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Runtime.Serialization;


namespace Chime.FusionCharts
{
    public class TrendLines
    {
        [DataMember(Name = "line"), JsonProperty("line")]
        public List<TrendLine> Lines { get; set; }

        public TrendLines()
        {
            Lines = new List<TrendLine>();
        }
    }
}
