/*
 * Pairs a session GUID string with the ID of a tag.
 */
namespace ChimeSH.Model.Session
{
    public class TagSessionModel
    {
        public string sessionGuid { get; set; }
        public int TagId { get; set; }
    }
}
