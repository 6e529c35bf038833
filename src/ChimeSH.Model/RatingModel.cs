namespace ChimeSH.Model
{
    // used to submit star request
    public class RatingModel
    {
        /// <summary>
        /// The star value as submitted; nothing here limits its range.
        /// </summary>
        public int rating { get; set; }
    }

    // used to submit comments
    public class CommentModel
    {
        public string comment { get; set; }
    }
}
