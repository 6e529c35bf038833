using System;

namespace DataLayer
{
    public static class SessionGuidUtilities
    {
        public static string FixSessionGuid(string sessionGuid)
        {
            return sessionGuid.Replace(" ", "+").Replace("_", "/");
        }

        public static string MakeFileSessionGuid(string sessionGuid)
        {
            return sessionGuid.Replace("/", "_");
        }
    }
}
