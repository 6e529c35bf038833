namespace ChimeSH.Model.Common
{
    public class DeleteByIdModel
    {
        public int id { get; set; }
    }

    /// <summary>
    /// Adds a queue ID to the bare identifier that DeleteByIdModel carries.
    /// </summary>
    public class DeleteByIdQueueModel
    {
        public int id { get; set; }
        public int queueId { get; set; }
    }
}
