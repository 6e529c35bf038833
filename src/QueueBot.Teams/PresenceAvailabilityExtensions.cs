/*
 * Picks the Adaptive Card text colour shown for a presence state, grouping related states onto one
 * colour each.
 */
using AdaptiveCards;
using Chime.Enums;

namespace QueueBot.Teams
{
    public static class PresenceAvailabilityExtensions
    {
        public static AdaptiveTextColor MapToAdaptiveCardColor(this PresenceAvailability presence)
        {
            // Cases fall through in groups of two or three, e.g. Busy and DoNotDisturb both give
            // Good.
            switch (presence)
            {
                case PresenceAvailability.Available:
                case PresenceAvailability.AlwaysOnline:
                    return AdaptiveTextColor.Light;
                case PresenceAvailability.Busy:
                case PresenceAvailability.DoNotDisturb:
                    return AdaptiveTextColor.Good;
                case PresenceAvailability.AwayFromKeyboard:
                case PresenceAvailability.Away:
                case PresenceAvailability.OnVacation:
                    return AdaptiveTextColor.Attention;
                case PresenceAvailability.InACall:
                case PresenceAvailability.InAConferenceCall:
                    return AdaptiveTextColor.Warning;
                case PresenceAvailability.Offline:
                case PresenceAvailability.Parked:
                    return AdaptiveTextColor.Dark;
            }

            // The switch has no default case, so any presence value not named above ends here and
            // gets Default.
            return AdaptiveTextColor.Default;
        }
    }
}
