/*
 * Identifies a Teams channel stored for a queue and looks up the id of its team's primary channel
 * through ADHelperGraph on demand, caching the answer per instance.
 */
namespace DataLayer.DTOs
{
    using System.Threading.Tasks;
    using Chime.DirectoryServices.GraphApi;
    using DataLayer.Data;
    using Newtonsoft.Json;

    public class TeamsChannel
    {
        private string _teamPrimaryChannelTeamsId;

        public TeamsChannel(QueueTeamChannel channel)
        {
            if (channel == null)
            {
                // A null channel yields an object whose properties are all null rather than an
                // exception.
                return;
            }

            this.ChannelName = channel.ChannelName;
            this.ChannelId = channel.TeamsChannelId;
            this.TeamId = channel.TeamId;
        }

        public TeamsChannel() { }

        public string ChannelName { get; set; }

        public string ChannelId { get; set; }

        public string TeamId { get; set; }

        /// <summary>
        /// Fetches only on first use or when force is true, and later calls return the cached id; a
        /// null result is not cached, so the next call fetches again.
        /// </summary>
        public async Task<string> TeamPrimaryChannelTeamsId(bool force = false)
        {
            if (this._teamPrimaryChannelTeamsId == null || force)
            {
                var gh = new ADHelperGraph();
                this._teamPrimaryChannelTeamsId = await gh.GetTeamPrimaryChannel(this.TeamId);
            }

            return this._teamPrimaryChannelTeamsId;
        }
    }
}
