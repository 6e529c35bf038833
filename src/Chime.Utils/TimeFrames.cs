namespace Chime.Utils
{
    /// <summary>
    /// The length (and alignment) of the intervals a report is divided into; see <see cref="ReportTimeUtilities.GetIntervals"/>.
    /// </summary>
    public enum TimeFrames
    {
        /// <summary>5 minutes, aligned on multiples of 5 minutes.</summary>
        FiveMinutely,

        /// <summary>15 minutes, aligned on the quarter hour.</summary>
        Minute15,

        /// <summary>15 minutes, aligned on the quarter hour (chosen by <see cref="ReportTimeUtilities.GetTimeFrame"/>).</summary>
        Quarters,

        /// <summary>One hour, starting exactly at the report's start.</summary>
        OneHour,

        /// <summary>One hour, aligned on the full hour.</summary>
        Hour,

        /// <summary>One hour, aligned on the full hour (dashboard traffic by hour of day).</summary>
        BySpecificHour,

        /// <summary>One day, from midnight to midnight in the report's time zone.</summary>
        Daily,

        /// <summary>One day, from midnight to midnight in the report's time zone (chosen by <see cref="ReportTimeUtilities.GetTimeFrame"/>).</summary>
        Days
    }
}
