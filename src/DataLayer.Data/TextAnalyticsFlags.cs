/*
 * Flag values combine by bitwise OR. For example, 1 | 4 = 5 sets SentimentOnGuestCommment and
 * AfterChatAgentMsgSentiment, and 0 (None) sets none.
 */
using System;

namespace DataLayer.Data
{
    /// <summary>Bits of <see cref="Queue.TextAnalyticsFlags"/>.</summary>
    [Flags]
    public enum TextAnalyticsFlags
    {
        None = 0,
        SentimentOnGuestCommment = 1,
        AfterChatGuestMsgSentiment = 2,
        AfterChatAgentMsgSentiment = 4
    }
}
