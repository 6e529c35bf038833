using Microsoft.Bot.Schema;
using System.Linq;

namespace LyncOnlineQueue
{
    public static class ActivityExtensions
    {
        public static bool HasMentions(this Activity activity)
        {
            // A null activity or entity list gives false, not an exception.
            return activity?.Entities?.Any(e => e.Type == "mention") == true;
        }
    }
}
