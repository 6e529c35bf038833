/*
 * Copies an expert's ID, first name, last name and URI into a flat object for the admin view of
 * archived experts. ToString returns that object as indented JSON.
 */
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using Chime.Enums;
using System.ComponentModel.DataAnnotations;

namespace DataLayer.DTOs.Admin
{
    public class ArchivedExpert
    {
        public ArchivedExpert(Data.Expert e)
        {
            id = e.ExpertID;
            firstName = e.FirstName;
            lastName = e.LastName;
            uri = e.URI;
        }

        public int id { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string uri { get; set; }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
