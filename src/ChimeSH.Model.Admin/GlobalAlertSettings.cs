namespace ChimeSH.Model.Admin
{
    /// <summary>The alert settings of the whole server on the admin page.</summary>
    public class GlobalAlertSettings
    {
        /// <summary>
        /// Only holds values. Nothing here checks the range of AlertParallelism.
        /// </summary>
        public int AlertParallelism { get; set; }

        public string AlertTeamChannelId { get; set; }

        public string AlertTeamChannelName { get; set; }
    }
}
