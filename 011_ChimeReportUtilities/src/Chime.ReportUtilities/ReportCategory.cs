namespace Chime.ReportUtilities
{
    public enum ReportCategory
    {
        Basic,
        Agent,
        Performance,
        Analytics,
        Alert,
        Global,
        Sentiment,
        Bot,

        // other names the reports use for the same categories
        BasicReport = Basic,
        CustomerContact = Basic,
        Activity = Agent,
        Dashboard = Performance,
        ChatAnalytics = Analytics,
        Qualitative = Analytics,
        TextAnalytics = Sentiment,
        Bots = Bot
    }
}
