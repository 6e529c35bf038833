/*
 * Defines three explicitly numbered mention text placements, zero through two.
 */
namespace QueueBot.Routing
{
    public enum MentionTextLocation
    {
        PrependText = 0,
        AppendText = 1,
        NoText = 2
    }
}
