/*
 * Platform kinds with fixed numbers. CUSTOM is an alias of Teams (6), so the two values cannot be
 * told apart.
 */
namespace DataLayer.DTOs
{
    public enum PlatformTypes
    {
        None = 0,
        Lync = 1,
        Sametime = 2,
        SignalR = 3,
        XMPP = 4,
        Office365Lync = 5,
        Teams = 6,
        Microsoft = 7,
        Slack = 8,
        Viber = 9,
        CUSTOM = Teams
    }
}
