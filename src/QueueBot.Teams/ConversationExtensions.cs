/*
 * Converts Bot Framework ChannelAccount objects to TeamsChannelAccount by serializing them to JSON
 * and reading them back. Values the base type holds only as extra JSON properties can then land in
 * the Teams-specific fields.
 */
using System.Collections.Generic;
using Microsoft.Bot.Schema;
using Microsoft.Bot.Schema.Teams;
using Newtonsoft.Json.Linq;

namespace QueueBot.Teams
{
	public static class ConversationExtensions
	{
		public static TeamsChannelAccount AsTeamsChannelAccount(this ChannelAccount channelAccount)
		{
			return JObject.FromObject(channelAccount).ToObject<TeamsChannelAccount>();
		}

		/// <summary>
		/// Uses yield, so each account is converted only when the sequence is enumerated, once per
		/// enumeration.
		/// </summary>
		public static IEnumerable<TeamsChannelAccount> AsTeamsChannelAccounts(this IEnumerable<ChannelAccount> channelAccountList)
		{
			foreach (var ta in channelAccountList)
			{
				yield return JObject.FromObject(ta).ToObject<TeamsChannelAccount>();
			}
		}
	}
}
