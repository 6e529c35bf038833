/*
 * Names a file, by name and ID, within a session of a given queue.
 */
namespace ChimeSH.Model.Session
{
    public class SessionFileModel
    {
        public int queueID { get; set; }
        public string sessionGuid { get; set; }
        public string fileName { get; set; }
        public string fileID { get; set; }
    }
}
