// Stand-in for the Microsoft.Graph package (not served here): only the members Chime calls.
using System;

namespace Microsoft.Graph
{
    /// <summary>An online meeting.</summary>
    public class OnlineMeeting : Entity
    {
        public DateTimeOffset? StartDateTime { get; set; }

        public DateTimeOffset? EndDateTime { get; set; }

        public string Subject { get; set; }

        public string JoinWebUrl { get; set; }
    }
}
