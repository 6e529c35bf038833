/*
 * Shapes an expert into a row for an expert picker, with ID, names, URI and skill tags.
 * AlreadyInQueue is not set by the constructor and stays false until the caller marks it.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer.Data;
using Newtonsoft.Json;

namespace DataLayer.DTOs.Queue
{
    using DataLayer.Data;
    public class QueueExpertPickerGridData
    {
        public QueueExpertPickerGridData(Expert e)
        {
            id = e.ExpertID;
            firstName = e.FirstName;
            lastName = e.LastName;
            uri = e.URI;
            // One SkillTag is built per best-match join, and duplicates are removed according to
            // SkillTag's equality.
            tags = e.BestMatchJoins.Select(bm => new SkillTag(bm.BestMatch)).Distinct().ToList();
        }

        public QueueExpertPickerGridData()
        {
            
        }
        public int id { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string uri { get; set; }
        public List<SkillTag> tags {get;set;}
        public bool AlreadyInQueue {get;set;}

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
