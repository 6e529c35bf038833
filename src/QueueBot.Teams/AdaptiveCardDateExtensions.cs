/*
 * Turns a DateTime into Adaptive Card template text: the value is printed with one fixed pattern
 * and wrapped in a double-brace DATE or TIME call.
 */
using System;

namespace QueueBot.Teams
{
    /// <summary>
    /// Extension methods producing Adaptive Card DATE/TIME functions for a <see cref="DateTime"/>.
    /// </summary>
    public static class AdaptiveCardDateExtensions
    {
        private const string AdaptiveCardIsoDate = "yyyy-MM-ddTHH:mm:ssZ";
        private const string Open = "{{";
        private const string Close = "}}";

        public static string AdaptiveShortDate(this DateTime date)
        {
            // For 5 March 2019 14:07:09 this yields {{DATE(2019-03-05T14:07:09Z,SHORT)}}.
            return Open + "DATE(" + date.ToString(AdaptiveCardIsoDate) + ",SHORT)" + Close;
        }

        public static string AdaptiveTime(this DateTime time)
        {
            return Open + "TIME(" + time.ToString(AdaptiveCardIsoDate) + ")" + Close;
        }
    }
}
