/*
 * Channel kinds numbered 1 to 6, using the same numbers as PlatformTypes for Lync, Sametime,
 * SignalR, XMPP and Teams.
 */
namespace DataLayer.DTOs
{
    public enum ChannelTypes
    {
        Lync = 1,
        Sametime = 2,
        SignalR = 3,
        XMPP = 4,
        Office365 = 5,
        Teams = 6
    }
}
