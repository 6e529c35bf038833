/*
 * Who sent a chat message; Guest and Seeker share one value.
 */
namespace DataLayer.Eventing
{
    public enum MessageSenderType
    {
        Agent,
        Seeker,
        Guest = Seeker,
        System
    }
}
