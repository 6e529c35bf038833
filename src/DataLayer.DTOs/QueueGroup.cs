/*
 * Id, name and priority of a queue group, with ToString giving indented JSON.
 */
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs
{
    public class QueueGroup
    {
        public int id { get; set; }
        public string name { get; set; }
        public int priority { get; set; }

        public override string ToString ()
        {
            return JsonConvert.SerializeObject (this, Formatting.Indented);
        }
    }
}
