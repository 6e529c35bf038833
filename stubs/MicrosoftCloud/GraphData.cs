// Stand-in for Microsoft Graph: the groups and teams of directory.json (sections "groups" and "teams").
namespace MicrosoftCloud
{
    public class GraphGroup
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string Mail { get; set; }

        public string MailNickname { get; set; }

        /// <summary>Each member is a user (id, userPrincipalName or mail) or a group (id or displayName).</summary>
        public List<string> Members { get; set; } = new List<string>();
    }

    /// <summary>A team is the group of the same id with channels; its members are the group's.</summary>
    public class GraphTeam
    {
        public string Id { get; set; }

        public List<GraphChannel> Channels { get; set; } = new List<GraphChannel>();

        /// <summary>Id of the channel answered as primaryChannel (General).</summary>
        public string PrimaryChannel { get; set; }
    }

    public class GraphChannel
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }
    }
}
