using System;

namespace ChimeSH.ApiKeys
{
    /// <summary>An API key of an agent (by login name), kept in the agent's Expert row.</summary>
    public class ApiKey
    {
        public ApiKey(string loginName, Guid key, DateTime created)
        {
            LoginName = loginName;
            Key = key;
            Created = created;
        }

        public string LoginName { get; }

        public Guid Key { get; }

        public DateTime Created { get; }
    }
}
