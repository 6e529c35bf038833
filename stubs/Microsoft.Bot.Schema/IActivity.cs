// Stand-in for the Microsoft.Bot.Schema package (not served here): only the members Chime calls.
using System;

namespace Microsoft.Bot.Schema
{
    public interface IActivity
    {
        DateTimeOffset? Timestamp { get; set; }
        string ServiceUrl { get; set; }
        string ChannelId { get; set; }
        ChannelAccount From { get; set; }
        ConversationAccount Conversation { get; set; }
        ChannelAccount Recipient { get; set; }
        object ChannelData { get; set; }

        T GetChannelData<T>();
    }
}
