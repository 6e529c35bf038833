/*
 * Copies a queue's name and description into a small object that prints itself as indented JSON.
 */
using Newtonsoft.Json;

namespace DataLayer.DTOs.Dashboard
{
    public class QueueInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }

        public QueueInfo(Data.Queue dbQueue)
        {
            Name = dbQueue.Name;
            Description = dbQueue.Description;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }
    }
}
