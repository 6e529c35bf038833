// Stand-in for the Microsoft.Bot.Schema package (not served here): only the members Chime calls.
using System.Collections.Generic;

namespace Microsoft.Bot.Schema
{
    public interface IMessageActivity : IActivity
    {
        string Text { get; set; }
        IList<Attachment> Attachments { get; set; }
        string Importance { get; set; }
    }
}
