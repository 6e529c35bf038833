// Stand-in for the Microsoft.Bot.Connector package (not served here): only the members Chime calls.
namespace Microsoft.Bot.Connector
{
    /// <summary>Channel ids as they arrive in Activity.ChannelId.</summary>
    public static class Channels
    {
        public const string Msteams = "msteams";
        public const string Webchat = "webchat";
        public const string Directline = "directline";
    }
}
