/*
 * Reads the Teams tenant ID from an activity's channel data. It throws when the channel data is
 * missing or holds no non-empty tenant ID.
 */
using System;
using Microsoft.Bot.Schema;
using Microsoft.Bot.Schema.Teams;

namespace QueueBot.Teams
{
	public static class ActivityExtensions
	{
		public static string GetTenantId(this IActivity activity)
		{
			if (activity.ChannelData != null)
			{
				var data = activity.GetChannelData<TeamsChannelData>();
				if (!string.IsNullOrEmpty(data?.Tenant?.Id))
				{
					return data.Tenant.Id;
				}

				// Reached when the channel data parses but the tenant or its ID is null or empty.
				throw new ArgumentException($"Failed to process channel data in Activity");
			}

			throw new ArgumentNullException($"ChannelData missing in Activity");
		}
	}
}
