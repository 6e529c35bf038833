using Microsoft.Bot.Schema;

namespace QueueBot.Teams
{
    /// <summary>
    /// A participant of a bot conversation: the bot or the user it talks to.
    /// </summary>
    public class BotChatUser
    {
        public BotChatUser(ChannelAccount account)
        {
            // A null account becomes an empty one, so ID and Name give null instead of throwing,
            // and ToString gives " ()".
            Account = account ?? new ChannelAccount();
        }

        public ChannelAccount Account { get; }

        public string ID => Account.Id;

        public string Name => Account.Name;

        public override string ToString()
        {
            return $"{Name} ({ID})";
        }
    }
}
