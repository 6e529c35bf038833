/*
 * Reduces an expert to an ID and a display name, which is the first and last name joined by one
 * space. ToString returns it as indented JSON.
 */
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using Chime.Enums;

namespace DataLayer.DTOs.Expert
{
    public class ExpertBasicData
    {
        public ExpertBasicData(DataLayer.Data.Expert expert)
        {
            id = expert.ExpertID;
            name = expert.FirstName + " " + expert.LastName;
        }

        /// <summary>
        /// Leaves id at 0 and name null for a caller to fill in.
        /// </summary>
        public ExpertBasicData()
        {
        }

        public int id { get; set; }

        public string name { get; set; }

        /// <summary>
        /// Displays a string representation of this simple object.
        /// </summary>
        /// <returns>A json string.</returns>
        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
