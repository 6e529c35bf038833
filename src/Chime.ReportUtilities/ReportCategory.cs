namespace Chime.ReportUtilities
{
    /// <remarks>
    /// The other names are aliases the reports use for the same categories; the lists compare the values. Each alias
    /// stands next to its category so that the categories keep their values, and Basic stands between its two so
    /// that Enum.ToString finds it: ToString gives the category's own name, which the report lists show. Keep the order.
    /// </remarks>
    public enum ReportCategory
    {
        BasicReport = Basic,
        Basic = 0,
        CustomerContact = Basic,
        /// <summary>
        /// Agent is 1 because it follows CustomerContact, which is 0; later members count on from
        /// there, so Alert is 4 and Bot is 7.
        /// </summary>
        Agent,
        Activity = Agent,
        Performance,
        Dashboard = Performance,
        Analytics,
        ChatAnalytics = Analytics,
        Qualitative = Analytics,
        Alert,
        Global,
        Sentiment,
        Bot,
        Bots = Bot
    }
}
