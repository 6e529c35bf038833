namespace DataLayer.Eventing
{
    /// <summary>
    /// Posted when a guest rated a session or commented on it.
    /// </summary>
    public class GuestRatingSubmittedEvent
    {
        public int QueueId { get; set; }
        public int SessionId { get; set; }
        public int? Rating { get; set; }
        public string Comment { get; set; }
        public string LanguageCode { get; set; }
    }
}
