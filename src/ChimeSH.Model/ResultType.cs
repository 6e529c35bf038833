namespace ChimeSH.Model
{
    /// <summary>What a home page search result points at.</summary>
    public enum ResultType
    {
        /// <summary>
        /// Members take the implicit values 0, 1 and 2 in declaration order, so reordering them
        /// changes the stored numbers.
        /// </summary>
        Queue,
        BestMatch,
        Suggestion
    }
}
