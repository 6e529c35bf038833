namespace ChimeSH.Modules
{
    /// <summary>The SameSite attribute of a cookie.</summary>
    public enum SameSite
    {
        /// <summary>
        /// SameSiteCookie writes this member name verbatim into the cookie header.
        /// </summary>
        Strict
    }
}
