/*
 * Carries an expert's id, display name and login name for the dashboard, built either from raw
 * values or from a data-layer expert record, and prints itself as indented JSON.
 */
using Newtonsoft.Json;

namespace DataLayer.DTOs.Dashboard
{
    public class DashboardQueueExpert
    {
        public DashboardQueueExpert(string name, int id)
        {
            Name = name;
            ExpertID = id;
        }

        /// <summary>
        /// Name joins first and last name with one space, e.g. "Ana" and "Ruiz" give "Ana Ruiz"; a
        /// null part becomes empty text.
        /// </summary>
        public DashboardQueueExpert(Data.Expert e) : this(e.FirstName + " " + e.LastName, e.ExpertID)
        {
            LoginName = e.LoginName;
        }


        public int ExpertID { get; set; }
        public string Name { get; set; }
        public string LoginName { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
