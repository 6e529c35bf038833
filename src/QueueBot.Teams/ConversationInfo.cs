/*
 * Groups, as read-only values set once in the constructor, the conversation, the bot's account,
 * the recipient's account and the CustomConnector to reach them through.
 */
using Microsoft.Bot.Schema;
using Newtonsoft.Json.Linq;

namespace QueueBot.Teams
{
	public class ConversationInfo
	{
		public ConversationInfo(ConversationAccount conversation, ChannelAccount bot, ChannelAccount recipient, CustomConnector connector)
		{
			Conversation = conversation;
			Bot = bot;
			Recipient = recipient;
			Connector = connector;
		}

		public ConversationAccount Conversation { get; }

		public ChannelAccount Bot { get; }

		public ChannelAccount Recipient { get; }

		public CustomConnector Connector { get; }
	}
}
