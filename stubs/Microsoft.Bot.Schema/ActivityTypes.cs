// Stand-in for the Microsoft.Bot.Schema package (not served here): only the members Chime calls.
namespace Microsoft.Bot.Schema
{
    public static class ActivityTypes
    {
        public const string Message = "message";
        public const string ConversationUpdate = "conversationUpdate";
        public const string Typing = "typing";
    }
}
