namespace ChimeSH.Model.Dashboard
{
    /// <summary>
    ///     Object for data and label of graph bars
    /// </summary>
    public class LabelValue
    {
        public string label { get; set; }

        public int value { get; set; }

        /// <summary>
        /// Stores both arguments as given; null labels and negative values pass unchecked.
        /// </summary>
        public LabelValue(string l, int v)
        {
            this.label = l;
            this.value = v;
        }
    }
}
