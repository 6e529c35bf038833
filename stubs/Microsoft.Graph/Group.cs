// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace Microsoft.Graph
{
    /// <summary>A directory group.</summary>
    public class Group : DirectoryObject
    {
        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string Mail { get; set; }

        public string MailNickname { get; set; }

        public IEnumerable<string> ResourceProvisioningOptions { get; set; }
    }
}
