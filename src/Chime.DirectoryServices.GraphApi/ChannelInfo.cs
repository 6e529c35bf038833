namespace Chime.DirectoryServices.GraphApi
{
    /// <summary>
    /// A channel of a team, as listed for the "Teams channel to notify" routing setting.
    /// </summary>
    public class ChannelInfo
    {
        /// <summary>
        /// One instance per channel, so a team's name and id repeat on every channel of that team.
        /// </summary>
        public string TeamName { get; set; }

        public string TeamId { get; set; }

        public string ChannelName { get; set; }

        public string ChannelId { get; set; }
    }
}
