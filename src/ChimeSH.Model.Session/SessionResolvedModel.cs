/*
 * Pairs a session GUID string with a resolved flag for that session.
 */
namespace ChimeSH.Model.Session
{
    public class SessionResolvedModel
    {
        public string sessionGuid { get; set; }
        public bool IsResolved { get; set; }
    }
}
