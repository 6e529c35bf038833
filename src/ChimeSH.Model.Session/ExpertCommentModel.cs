/*
 * Pairs a session GUID string with a comment's text.
 */
namespace ChimeSH.Model.Session
{
    public class ExpertCommentModel
    {
        public string sessionGuid { get; set; }
        public string Comment { get; set; }
    }
}
