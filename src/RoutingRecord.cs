/*
 * One entry in a session's routing history: when the session went to which expert, whether they
 * accepted, and their response code.
 */
using System;

public class RoutingRecord
{
    public enum ExpertResponse : int
    {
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
        Unknown = -1
    };

    public DateTime Time;
    public string ExpertName;
    public bool Accepted;
    public ExpertResponse DeclineReason;
}
