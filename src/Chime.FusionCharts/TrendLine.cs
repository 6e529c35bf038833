/*
 * Describes one trend line or trend zone, each setting written under the key named in its
 * attributes.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Chime.FusionCharts
{
    public class TrendLine
    {
        /// <summary>
        /// Start and end values are strings, so numbers are written as text.
        /// </summary>
        [DataMember(Name = "startvalue"), JsonProperty("startvalue")]
        public string StartValue { get; set; }
        [DataMember(Name = "endvalue"), JsonProperty("endvalue")]
        public string EndValue { get; set; }
        [DataMember(Name = "color"), JsonProperty("color")]
        public string Color { get; set; }
        /// <summary>
        /// Key spelling differs between properties: some are lowercase, others camel case.
        /// </summary>
        [DataMember(Name = "valueOnRight"), JsonProperty("valueOnRight")]
        public string ValueOnRight { get; set; }
        [DataMember(Name = "displayValue"), JsonProperty("displayValue")]
        public string DisplayValue { get; set; }
        /// <summary>
        /// IsTrendZone is a string rather than a bool, so its text is written unchanged.
        /// </summary>
        [DataMember(Name = "isTrendZone"), JsonProperty("isTrendZone")]
        public string IsTrendZone { get; set; }
        [DataMember(Name = "tooltext"), JsonProperty("tooltext")]
        public string ToolText { get; set; }
    }
}
