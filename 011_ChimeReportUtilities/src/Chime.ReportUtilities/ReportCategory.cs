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
        Bot
    }
}
