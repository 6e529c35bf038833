using System.Collections.Generic;
using System.Web;

namespace ChimeSH.Model.BestMatch
{
    /// <summary>
    /// Request body carrying one tag ID; the ID is zero when not supplied.
    /// </summary>
    public class BestMatchTagModel
    {
        public int tagID { get; set; }
    }

    public class BestMatchTagsModel
    {
        /// <summary>
        /// A reference type, so this list stays null unless the request supplies it.
        /// </summary>
        public List<int> tagIDs { get; set; }
    }

    public class QueueRoutingTagModel
    {
        public int tagID { get; set; }
        public int queueID { get; set; }
    }
}
