namespace DataLayer.Eventing
{
    /// <summary>
    /// Posted when a queue's settings were saved.
    /// </summary>
    public class QueueSettingsChanged
    {
        public QueueSettingsChanged(int queueId)
        {
            QueueId = queueId;
        }

        public int QueueId { get; }
    }
}
