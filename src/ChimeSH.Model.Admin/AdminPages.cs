namespace ChimeSH.Model.Admin
{
    /// <summary>The admin pages a model belongs to.</summary>
    public enum AdminPages
    {
        /// <summary>
        /// The only member, and therefore also the default value of Page.
        /// </summary>
        Status
    }
}
