// Stand-in for the Microsoft.Bot.Schema package (not served here): only the members Chime calls.
namespace Microsoft.Bot.Schema
{
    public static class ActivityImportance
    {
        public const string High = "high";
    }
}
