/*
 * Maps a stored session tag to its ID and text for the admin view. The parameter is written as
 * Data.SessionTag because this class has the same name.
 */
using System.Web;
using DataLayer.Data;
using Chime.Utils;
using Chime.Enums;

namespace DataLayer.DTOs.Admin
{
    public class SessionTag
    {

        public SessionTag(Data.SessionTag t)
        {
            Tag = t.Tag;
            TagId = t.SessionTagID;
        }

        public int TagId { get; set; }

        public string Tag { get; set; }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
