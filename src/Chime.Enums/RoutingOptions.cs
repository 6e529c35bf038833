using System;

namespace Chime.Enums
{
    /// <summary>
    /// Options of a queue's routing, stored as flags in Queue.RoutingOptions.
    /// The other names are aliases the callers use for the same options.
    /// </summary>
    /// <remarks>
    /// ToString of a flags value takes the last name of each value, so the canonical names come last. Keep the order.
    /// </remarks>
    [Flags]
    public enum RoutingOptions
    {
        None = 0,

        /// <summary>Agents may decline a prompted chat.</summary>
        AllowDecline = 1,

        /// <summary>An agent who accepts is connected at once.</summary>
        AutoConnect = 1 << 1,

        /// <summary>Agents are @mentioned in their prompts.</summary>
        AtMentions = MentionAgents,
        PromptMentions = MentionAgents,
        MentionAgents = 1 << 2,

        /// <summary>Agents are notified only in the web UI, not in Teams.</summary>
        WebUIOnly = WebOnlyNotifications,
        WebUsersOnly = WebOnlyNotifications,
        WebOnlyNotifications = 1 << 3,

        HideAcceptInTeamsButtonWebUi = 1 << 4,

        ForceInviteAccept = 1 << 5
    }
}
