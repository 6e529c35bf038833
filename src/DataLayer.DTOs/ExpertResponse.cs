/*
 * The outcomes of offering a session to an expert, as taken by ISessionLoggingData.LogExpertAccept
 * and LogExpertDecline.
 */
using LinqKit;

namespace DataLayer.DTOs
{
    public enum ExpertResponse
    {
        Unknown = -1,
        Decline = 0,
        Ignore = 1,
        Error = 2,
        Accept = 3,
        PickedByOther = -2,
        Dropped = 4,
        Picked = 5,
        Invited = 6,
        Killed = 7,
        Completed = 8,
        DeclinedInvite = 9,
        IgnoredInvite = 10,
        /// <summary>
        /// The aliases reuse existing values: Connect is Picked (5) and WebInviteTimeout is
        /// IgnoredInvite (10).
        /// </summary>
        Accepted = Accept, Connect = Picked, WebInviteAccepted = Invited, WebInviteDeclined = DeclinedInvite, WebInviteTimeout = IgnoredInvite
    }
}
