namespace DataLayer.DTOs
{
    public enum PlatformTypes
    {
        Lync = 1,
        Sametime = 2,
        SignalR = 3,
        XMPP = 4,
        Office365Lync = 5,
        Teams = 6
    }
}
