using System.Web;

namespace ChimeSH.Model.WebClient
{
    public class WebChatOfflineFormModel
    {
        /// <summary>
        /// Queue ID of the form, zero when absent; the other fields stay null.
        /// </summary>
        public int queue { get; set; }
        public string name { get; set; }
        public string seekeremail { get; set; }
        public string question { get; set; }
    }
}
