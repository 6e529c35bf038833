/*
 * Names a comment by ID within a session and carries its text.
 */
namespace ChimeSH.Model.Session
{
    public class EditExpertCommentModel
    {
        public string sessionGuid { get; set; }
        public int CommentId { get; set; }
        public string Comment { get; set; }
    }
}
