namespace Chime.Enums
{
    /// <summary>
    /// The presence of a user. The values are stored (QueueAgentAvailability.IMPresence,
    /// AlertDelivery.LastIMPresence, where 8 is written for Offline) and must not change.
    /// 2 and 4 would be the idle variants of Available and Busy, which are not used.
    /// </summary>
    /// <remarks>
    /// Unknown is declared last because Enum sorts the values unsigned; with Available and Unknown first
    /// in their groups, ToString gives those names. Keep the order.
    /// </remarks>
    public enum PresenceAvailability
    {
        /// <summary>No presence was returned.</summary>
        None = 0,

        Available = 1,
        Online = Available,

        Busy = 3,
        DoNotDisturb = 5,
        BeRightBack = 6,
        Away = 7,
        Offline = 8,
        AwayFromKeyboard = 9,
        InACall = 10,
        InAConferenceCall = 11,
        OnVacation = 12,
        Parked = 13,
        AlwaysOnline = 14,

        Unknown = -1,
        PresenceUnknown = Unknown
    }
}
