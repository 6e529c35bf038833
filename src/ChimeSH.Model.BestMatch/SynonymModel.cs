using System.Web;

namespace ChimeSH.Model.BestMatch
{
    public class DeleteTagModel
    {
        public int tagID { get; set; }
    }

    public class CreateTagModel
    {
        public string text { get; set; }
        public string icon { get; set; }
    }

    /// <summary>
    /// Pascal-cased unlike the other tag models, and it carries an icon but no text.
    /// </summary>
    public class UpdateTagModel
    {
        public int TagID { get; set; }
        public string Icon { get; set; }
    }
}
