namespace Chime.Interviews.Data
{
    public class InterviewChoiceDef
    {
        public string Title { get; set; }
        public InterviewChoiceType Type { get; set; }
        /// <summary>
        /// Interpreted per Type; QueueOrTag expects "queueId:tag" and RouteToQueue an integer.
        /// </summary>
        public string Argument { get; set; }
        public bool IsDefault { get; set; }
    }
}
