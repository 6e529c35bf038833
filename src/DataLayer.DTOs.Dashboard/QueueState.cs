/*
 * The three queue states, numbered by declaration order: Enabled 0, Disabled 1 and Expired 2.
 */
namespace DataLayer.DTOs.Dashboard
{
    public enum QueueState
    {
        Enabled, Disabled, Expired
    }
}
