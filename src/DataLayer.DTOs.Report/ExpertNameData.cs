/*
 * Copies an expert's id and first and last names. FullName is derived on each read by joining the
 * names with one space. ToString writes indented JSON, which also carries FullName because it is a
 * public getter.
 */
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Report
{
    using DataLayer.Data;
    public class ExpertNameData
    {
        public ExpertNameData(Expert e)
        {
            this.ExpertID = e.ExpertID;
            this.FirstName = e.FirstName;
            this.LastName = e.LastName;
        }
        public string FullName
        {
            get
            {
                return this.FirstName + " " + this.LastName;
            }
        }

        public int ExpertID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
