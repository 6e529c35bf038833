using DataLayer.Data;

namespace DataLayer
{
    /// <summary>
    /// Checks on incoming chats against the recorded sessions.
    /// </summary>
    public static class IncomingChat
    {
        /// <summary>
        /// Whether a session with this GUID has already been recorded.
        /// </summary>
        public static bool ChatExists(string sessionGuid)
        {
            // A new context is opened per call, and the using block disposes it even if the lookup
            // throws.
            using (var db = DataExtensions.GetContext())
            {
                return db.GetSession(sessionGuid, null) != null;
            }
        }
    }
}
