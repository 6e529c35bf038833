/*
 * Pairs a license's ID with its key string for admin display. ToString serializes both values as
 * indented JSON.
 */
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using Chime.Enums;
using System.ComponentModel.DataAnnotations;

namespace DataLayer.DTOs.Admin
{
    public class LicenseData
    {
        public LicenseData(License l)
        {
            LicenseID = l.LicenseID;
            Key = l.Key;
        }

        public int LicenseID { get; set; }

        public string Key { get; set; }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
