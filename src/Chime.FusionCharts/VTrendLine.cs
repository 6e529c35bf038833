/*
 * Same shape as TrendLines: TrendLine items under the key line, with a list that starts empty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Runtime.Serialization;


namespace Chime.FusionCharts
{
    public class VTrendLines
    {
        [DataMember(Name = "line"), JsonProperty("line")]
        public List<TrendLine> Lines { get; set; }

        public VTrendLines()
        {
            Lines = new List<TrendLine>();
        }
    }
}
