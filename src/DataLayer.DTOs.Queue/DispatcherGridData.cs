/*
 * Flattens a Channel into a grid row holding its ID, URI as the name, its description, and the
 * names of its dispatcher type and channel type, both of which must be loaded.
 */
using DataLayer.Data;

namespace DataLayer.DTOs.Queue
{
    public class DispatcherGridData
    {
        public DispatcherGridData(Channel d)
        {
            id = d.ChannelID;
            name = d.URI;
            description = d.Description;
            type = d.DispatcherType.Name;
            platform = d.ChannelType.Name;
        }


        public int id { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string type { get; set; }
        public string platform { get; set; }
    }
}
