/*
 * Names a comment by ID within the session given by the GUID string.
 */
namespace ChimeSH.Model.Session
{
    public class RemoveExpertCommentModel
    {
        public string sessionGuid { get; set; }
        public int CommentId { get; set; }
    }
}
