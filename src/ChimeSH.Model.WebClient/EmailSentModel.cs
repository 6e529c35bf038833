namespace ChimeSH.Model.WebClient
{
    /// <summary>
    /// Wraps one message string, set at construction and still writable afterwards.
    /// </summary>
    public class EmailSentModel
    {
        
        public EmailSentModel (string msg)
        {
            message = msg;
        }

        public string message { get; set; }

    }
}
