namespace DataLayer.Data
{
    /// <summary>Kinds of queue dispatcher, by <see cref="Channel.ChannelTypesID"/> (rows of dbo.ChannelTypes).</summary>
    public enum QueueType
    {
        /// <summary>
        /// Values are ChannelTypesID keys, so each must equal its dbo.ChannelTypes row id.
        /// </summary>
        OfflineLync = 1,
        SignalR = 3,
        Office365 = 5
    }
}
