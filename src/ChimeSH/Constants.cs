namespace ChimeSH
{
    public static class Constants
    {
        /// <summary>What the admin pages show in place of a stored password or key; sent back unchanged, it means "keep the stored one".</summary>
        public const string FakePassword = "********";

        /// <summary>
        /// Exact match only; any other input, null included, counts as a new value.
        /// </summary>
        public static bool IsFakePass(string password) => password == FakePassword;
    }
}
