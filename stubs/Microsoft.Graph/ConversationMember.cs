// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace Microsoft.Graph
{
    /// <summary>A member of a team.</summary>
    public class ConversationMember : Entity
    {
        public IEnumerable<string> Roles { get; set; }
    }
}
